/*
 * Routes entity and version events to a single receiver. JMEntityListener's three handler methods
 * fit the standard (sender, EventArgs) shape, so they can be subscribed to events directly. Each
 * one forwards its event's payload to the hooked JMEntityInterface and drops the event when
 * nothing is hooked. The file also defines the event-argument classes, including
 * JMDBAlertEventArgs and JMNotifyEventArgs, which this listener does not forward.
 */
using SYREVIA.Core.Shared.Models;
using SYREVIA.ScriptLibrary;
using System;

namespace CalvoVia.Shared
{
    public interface JMEntityInterface
    {
        void OnJMEntityDownload(string[] jmTypes);
        void OnJMEntityChange(string entity, string jmType, string jmStatus);
        void OnJMVersionsUpdated(string[] names);
    }

    public class JMEntityListener
    {
        /// <summary>
        /// Holds at most one receiver; there is no list or chain of listeners.
        /// </summary>
        private JMEntityInterface jmEntityInterface;

        public JMEntityListener()
        {
        }

        /// <summary>
        /// Replaces any receiver hooked before, which then stops getting calls without being told.
        /// </summary>
        public void Hook(JMEntityInterface jmEntityInterface_)
        {
            jmEntityInterface = jmEntityInterface_;
        }

        public void Unhook(JMEntityInterface jmEntityInterface_)
        {
            // Clears the slot only for the same reference, so an older receiver unhooking late
            // cannot detach a newer one.
            if (this.jmEntityInterface == jmEntityInterface_)
            {
                jmEntityInterface = null;
            }
        }

        public void JMEntitiesDownloaded(object sender, JMEntitiesDownloadedEventArgs e)
        {
            // Events arriving before Hook or after Unhook are silently discarded rather than
            // queued.
            if (jmEntityInterface != null)
            {
                jmEntityInterface.OnJMEntityDownload(e.JMTypes);
            }
        }

        public void JMDBEntityAlert(object sender, JMDBEntityAlertEventArgs e)
        {
            if (jmEntityInterface != null)
            {
                jmEntityInterface.OnJMEntityChange(e.Entity, e.JMType, e.JMStatus);
            }
        }

        public void JMVersionsDownloaded(object sender, JMVersionsUpdatedEventArgs e)
        {
            if (jmEntityInterface != null)
            {
                jmEntityInterface.OnJMVersionsUpdated(e.Names);
            }
        }
    }

    public class JMDBEntityAlertEventArgs : EventArgs
    {
        public JMDBEntityAlertEventArgs(string entity, string jmType, string jmStatus)
        {
            this.Entity = entity;
            this.JMType = jmType;
            this.JMStatus = jmStatus;
        }
        public string Entity { get; set; }
        public string JMType { get; set; }
        public string JMStatus { get; set; }
    }

    public class JMEntitiesDownloadedEventArgs : EventArgs
    {
        public JMEntitiesDownloadedEventArgs(string[] jmTypes)
        {
            JMTypes = jmTypes;
        }

        public string[] JMTypes { get; set; }
    }

    public class JMVersionsUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves Names null, which is forwarded as-is to OnJMVersionsUpdated.
        /// </summary>
        public JMVersionsUpdatedEventArgs()
        {
        }

        public JMVersionsUpdatedEventArgs(string[] names)
        {
            Names = names;
        }

        public string[] Names { get; set; }
    }

    public class JMDBAlertEventArgs : EventArgs
    {
        public JMDBAlertEventArgs(string entity, bool wouldShow)
        {
            this.Entity = entity;
            this.WouldShow = wouldShow;
        }
        public string Entity { get; set; }
        public bool WouldShow { get; set; }
    }

    public class JMNotifyEventArgs : EventArgs
    {
        public JMNotifyEventArgs(string notifyType, string reference)
        {
            this.NotifyType = notifyType;
            this.Reference = reference;
        }
        public string NotifyType { get; set; }
        public string Reference { get; set; }
    }
}
