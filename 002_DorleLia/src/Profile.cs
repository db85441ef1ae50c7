using System;

namespace DorleLia
{
    /// <summary>
    /// A saved login: the provisioning address, the login and the encrypted password.
    /// </summary>
    [Serializable]
    public class Profile
    {
        public string Id { get; set; }
        public string Address { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
