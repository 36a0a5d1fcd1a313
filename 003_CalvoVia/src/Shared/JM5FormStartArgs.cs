/*
 * Carries the data passed into and out of a form. JM5FormStartArgs holds the process, type,
 * status, action, entity id, cancel back-flow type and a value dictionary for starting a form.
 * JM5FormResultEventArgs returns the same kind of data, plus ResultIsOK and a back-flow type,
 * through JM5FormResultEventHandler. The delegates with ref parameters let a handler overwrite
 * values that the caller then reads back. CrumpetMessage and EmptyMessageObject are bare message
 * payloads.
 */
using SYREVIA.Core.Shared.Models;
using System;
using System.Collections.Generic;

namespace CalvoVia.Shared
{
    public delegate void JM5FormResultEventHandler(object sender, JM5FormResultEventArgs e);
    public delegate void JM5FormCloseReceivedWillBackOutEventHandler(object sender);
    public delegate void JM5FormCloseReceivedDoRefreshEventHandler(object sender);
    public delegate void JM5FormPhotoDrawReceivedEventHandler(object sender);
    /// <summary>
    /// The handler may replace action and thing_, and set overrideThing; the raiser sees these
    /// changes once the invocation returns.
    /// </summary>
    public delegate void JM5FormResultGetHiddenActionEventHandler(object sender, string JMAction, ref TStatusStackAction action, ref Thing thing_, ref bool overrideThing);
    /// <summary>
    /// ThingItems, mainThing and mainPathItem act as outputs, so a handler can fill or swap them
    /// for the caller.
    /// </summary>
    public delegate void JM5FormGetSingleMainThingEventHandler(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem);
    public delegate void JM5FormGetMultipleSelectedThingsEventHandler(object sender, ref List<ThingWithPath> ThingItems, ref Thing mainThing, ref JMPathItem mainPathItem);

    // MessagingCenter payloads: a banner text ("CRUMPET"), and a message with nothing in it
    public class CrumpetMessage
    {
        public string Text { get; set; }
    }

    public class EmptyMessageObject
    {
    }

    public class JM5FormStartArgs
    {
        public JMProcess ThisProcess { get; set; }
        public string JMType { get; set; }
        public string JMStatus { get; set; }
        public string JMAction { get; set; }
        public string EntityID { get; set; }
        public StatusStackBackFlowType CancelFlowType { get; set; }
        public Dictionary<String, Object> Values { get; set; }

        /// <summary>
        /// JMType, JMStatus, JMAction and EntityID stay null here, and CancelFlowType keeps its
        /// enum default; only Values is created, so callers can add to it at once.
        /// </summary>
        public JM5FormStartArgs()
        {
            ThisProcess = JMProcess.None;
            Values = new Dictionary<String, Object>();
        }

        /// <summary>
        /// When EntityID_ is omitted it becomes an empty string rather than null, and a fresh empty
        /// dictionary is created.
        /// </summary>
        public JM5FormStartArgs(  JMProcess ThisProcess_, 
                                  String JMType_, 
                                  String JMStatus_, 
                                  String JMAction_,
                                  StatusStackBackFlowType CancelFlowType_,
                                  String EntityID_ = "")
        {
            ThisProcess = ThisProcess_;
            JMType = JMType_;
            JMStatus = JMStatus_;
            JMAction = JMAction_;
            CancelFlowType = CancelFlowType_;
            EntityID = EntityID_;
            Values = new Dictionary<String, Object>();
        }

        public JM5FormStartArgs(JMProcess ThisProcess_,
                                  String JMType_,
                                  String JMStatus_,
                                  String JMAction_,
                                  StatusStackBackFlowType CancelFlowType_,
                                  String EntityID_,
                                  Dictionary<String, Object> values_)
        {
            ThisProcess = ThisProcess_;
            JMType = JMType_;
            JMStatus = JMStatus_;
            JMAction = JMAction_;
            CancelFlowType = CancelFlowType_;
            EntityID = EntityID_;
            // Stores the caller's dictionary reference itself, so later changes by either side are
            // seen by both, and a null argument leaves Values null.
            Values = values_;
        }
    }

    public class JM5FormResultEventArgs : EventArgs
    {
        /// <summary>
        /// A new result starts as not OK, with empty strings instead of null and NoBackFlow, so a
        /// handler that sets nothing reports a failed result.
        /// </summary>
        public JM5FormResultEventArgs()
        {
            FromProcess = JMProcess.None;
            ResultIsOK = false;
            JMType = "";
            JMStatus = "";
            JMAction = "";
            BackFlowType = StatusStackBackFlowType.NoBackFlow;
            values = new Dictionary<string, object>();
        }

        public JMProcess FromProcess { get; set; }
        public Boolean ResultIsOK { get; set; }
        public String JMType { get; set; }
        public String JMStatus { get; set; }
        public String JMAction { get; set; }
        public StatusStackBackFlowType BackFlowType { get; set; }
        public Dictionary<String, Object> values { get; set; }
    }
}
