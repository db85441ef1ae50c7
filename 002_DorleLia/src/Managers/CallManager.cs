using System;
using System.Collections.Generic;
using System.Linq;
using DorleLia.Managers;
using DorleLia.Tools;

namespace DorleLia.Managers
{
    /// <summary>
    /// Class contenant les méthodes pour gérer les appels dans le softphone
    /// Cette classe est un Singleton
    /// </summary>
    public class CallManager : Singleton<CallManager>, IDisposable
    {
        /// <summary>
        /// object contenant le lock du CallManager
        /// </summary>
        private static object m_objectLocker = new object();

        /// <summary>
        /// Variable contenant la liste des appels du softphone
        /// </summary>
        private ObservableStack<Call> m_callList;

        /// <summary>
        /// Set by Dispose and cleared by Initialize, so a disposed instance can be used again after
        /// calling Initialize.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Propriété contenant la liste des appels du softphone
        /// </summary>
        public ObservableStack<Call> CallList { get { return this.m_callList; } set { this.m_callList = value; } }

        /// <summary>
        /// Constructeur de la classe CallManager, initialise l'objet a son instanciation 
        /// </summary>
        public CallManager()
        {
            // The call list stays null until Initialize runs. Before that, lookups and AddCall
            // fail inside their catch blocks and return null or do nothing.
            this.IsInitialized = true;
        }

        /// <summary>
        /// Méthode qui permet de reset le CallManager
        /// </summary>
        /// <returns></returns>
        public CallManager Initialize()
        {
            // Old calls are dropped by replacing the list rather than clearing it. Anything still
            // holding the old ObservableStack keeps that instance.
            this.m_callList = new ObservableStack<Call>();
            disposedValue = false;

            this.IsInitialized = true;
            return this;
        }

        /// <summary>
        /// Méthode qui retourne l'appel ayant le paramètre callId
        /// </summary>
        /// <param name="callId"></param>
        /// <returns></returns>
        public Call GetCallWithId(int callId)
        {
            // Returns the first call with a matching PJSIP id. The result is null both when
            // nothing matches and when the lookup fails, so callers cannot tell the two apart.
            try
            {
                foreach (Call call in this.m_callList)
                {
                    if (call.PjsipCallId == callId)
                    {
                        return call;
                    }
                }

                // Retoure null
                return null;
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "GetCallWithId(int id); Une erreur a eu lieu pendant la recuperation d'un appel :" + e.StackTrace,
                    LogType.Call);
                return null;
            }
        }

        /// <summary>
        /// Méthode qui retourne l'appel en cours dans la liste des appels
        /// </summary>
        /// <returns></returns>
        public Call GetActiveCall()
        {
            try
            {
                // Only the first active call is returned. Use GetActiveCalls when several calls
                // can be active at once.
                return m_callList.FirstOrDefault((call) => call.IsActive);
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Debug, "GetActiveCall(); Une erreur a eu lieu lors de la recuperation des appels actifs : " + e.StackTrace,
                    LogType.Call);
                return null;
            }
        }

        /// <summary>
        /// Méthode qui recupere la liste des appels du softphone
        /// </summary>
        /// <param name="lCall"></param>
        public void GetActiveCalls(out List<Call> lCall)
        {
            try
            {
                // lCall is null when the list is missing or the scan fails, and empty when no call
                // is active. Callers must check for null before counting.
                lCall = new List<Call>();
                if (m_callList == null)
                {
                    lCall = null;
                    return;
                }
                foreach (Call c in m_callList)
                {
                    if(c.IsActive == true)
                    {
                        lCall.Add(c);
                    }
                }
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "GetActiveCall(); Une erreur a eu lieu lors de la recuperation des appels actifs : " + e.StackTrace,
                    LogType.Call);
                lCall = null;
            }
        }

        /// <summary>
        /// Méthode qui ajoute un appel a la liste des appels
        /// </summary>
        /// <param name="call"></param>
        public void AddCall(Call call)
        {
            // The event is raised after the call is in the list, so CallAdded handlers already
            // find it there. Adding the same call twice is not checked.
            try
            {
                m_callList.Add(call);
                this.RaiseCallAdded(new CallEventArgs(call));
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Erreur lors de l'ajout de l'appel : " + e.StackTrace, LogType.Call);
            }
        }

        /// <summary>
        /// Méthode qui supprime un appel de la liste des appels
        /// </summary>
        /// <param name="callId"></param>
        public void RemoveCall(int callId)
        {
            // Only the two removal methods take m_objectLocker. It is static, so removals are
            // serialized across all instances. AddCall and the lookups do not lock.
            try
            {
                // Test si l'objet n'est pas locked
                lock (m_objectLocker)
                {
                    foreach(Call c in this.m_callList)
                    {
                        // Every call with this id gets CallDeleted and Delete, not just the first
                        // match.
                        if (callId == c.PjsipCallId)
                        {
                            // The event goes out before Delete, so handlers still see the call in
                            // its prior state.
                            this.RaiseCallDeleted(new CallEventArgs(c));
                            c.Delete();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Erreur durant la suppression d'un appel : " + e.StackTrace, LogType.Call);
            }
        }

        /// <summary>
        /// Méthode qui supprime un appel de la liste des appels
        /// </summary>
        /// <param name="call"></param>
        public void RemoveCall(Call call)
        {
            try
            {
                // Test si l'objet n'est pas locked
                lock (m_objectLocker)
                {
                    // Raised before Remove, so handlers still find the call in CallList. The event
                    // is sent even if the call was not in the list.
                    this.RaiseCallDeleted(new CallEventArgs(call));
                    CallList.Remove(call);
                }
            }
            catch (Exception e)
            {
                Manager.Console.SendMessage(LogLevel.Error, "Erreur durant la suppression d'un appel : " + e.StackTrace, LogType.Call);
            }
        }

        /// <summary>
        /// Event Handler déclenché lors de l'ajout d'un appel à la liste d'appels
        /// </summary>
        public event EventHandler<CallEventArgs> CallAdded;

        /// <summary>
        /// Event Handler déclenché lors de la supprésion d'un appel de la liste d'appels
        /// </summary>
        public event EventHandler<CallEventArgs> CallDeleted;

        /// <summary>
        /// Méthode déclenchant l'event handler du CallAdded
        /// </summary>
        /// <param name="e"></param>
        protected virtual void RaiseCallAdded(CallEventArgs e)
        {
            CallAdded?.Invoke(this, e);
        }

        /// <summary>
        /// Méthde déclenchant l'event handler du CallDeleted
        /// </summary>
        /// <param name="e"></param>
        protected virtual void RaiseCallDeleted(CallEventArgs e)
        {
            CallDeleted?.Invoke(this, e);
        }

        /// <summary>
        /// Méthode du destructeur du CallManager
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(Boolean disposing)
        {
            // Repeated Dispose calls do nothing until Initialize clears disposedValue.
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // Only the list reference is dropped. The calls in it get no CallDeleted
                    // event.
                    this.m_callList = null;
                }

                this.IsInitialized = false;
                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
