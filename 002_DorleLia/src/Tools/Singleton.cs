using System;
using System.Threading;

namespace DorleLia.Tools
{
    /// <summary>
    /// One instance per T, created on first use and shared by every thread.
    /// </summary>
    public abstract class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> m_instance = new Lazy<T>(() => new T(), LazyThreadSafetyMode.ExecutionAndPublication);

        public bool IsInitialized { get; set; }

        public static T GetInstance()
        {
            return m_instance.Value;
        }
    }
}
