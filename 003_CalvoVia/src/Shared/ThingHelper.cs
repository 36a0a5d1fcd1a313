/*
 * Gathers Things loaded from the database into a list keyed by entity ID. Each entry carries one
 * or more path items saying where in the Thing's JSON to read its row, its type and status, and
 * its properties. AddThingRows_FromType1 turns each selected list row into a path item and passes
 * it to AddSingleThingRow, which loads a Thing only the first time its ID appears and otherwise
 * just adds the path item. Count totals path items rather than Things, and GetJMTypeAndStatus
 * reads "type" and "status" from the node a path item points to. ThingToValidateAndActionItem
 * bundles a Thing with its action, path, position and forward and back type, status and action
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYREVIA.Core.Shared.Models;
using Newtonsoft.Json.Linq;
using SYREVIA.ScriptLibrary;
using CalvoVia.ViewModels;

namespace CalvoVia.Shared
{
    public static class ThingHelper
    {
        /// <summary>
        /// Both outputs start as empty strings, so a null thing or a node that isn't found yields
        /// "" for type and status. typeStatusAreLocal chooses whether the node is searched in
        /// LocalData or in Data, and a null typeStatusPath is searched as "".
        /// </summary>
        public static void GetJMTypeAndStatus(ref Thing thing, JMPathItem item_, out string jmType, out string jmStatus)
        {
            jmType = "";
            jmStatus = "";

            if (thing != null)
            {
                JToken subObject = null;

                if (item_.typeStatusAreLocal == false)
                {
                    subObject = TCoreRoutines.FindNode(thing.Data, item_.typeStatusPath ?? "");
                }
                else
                {
                    subObject = TCoreRoutines.FindNode(thing.LocalData, item_.typeStatusPath ?? "");
                }
                if (subObject != null)
                {
                    jmType = TCoreRoutines.GetStringValueOrDefault(subObject, "type", "");
                    jmStatus = TCoreRoutines.GetStringValueOrDefault(subObject, "status", "");
                }
            }
        }

        /// <summary>
        /// Entries are matched by exact, case-sensitive string equality on entityID. If no entry
        /// exists, the Thing is fetched from the database, and a null result adds nothing, so an
        /// unknown ID is skipped without error. For an existing entry, the path item is appended
        /// only when HasPathItem finds no equal one. Adding the same row twice with the same paths
        /// therefore leaves a single item.
        /// </summary>
        public static void AddSingleThingRow(ref List<ThingWithPath> twpList, string entityID_, JMPathItem item_)
        {
            ThingWithPath existingTwp = twpList.Where(t => t.entityID == entityID_).FirstOrDefault();

            if (existingTwp == null)
            {
                var newThing = DAL.GetDBThingFromDB(entityID_);

                if (newThing != null)
                {
                    var t = new Thing(newThing);
                    ThingWithPath twp = new ThingWithPath(entityID_, t, item_);
                    twpList.Add(twp);
                }
            }
            else
            {
                if (!existingTwp.HasPathItem(item_))
                {
                    existingTwp.Items.Add(item_);
                }
            }
        }

        /// <summary>
        /// Indices at or past adapter.Items.Count are skipped. Every other selected row becomes a
        /// path item copied from that row and keyed by the row's EntityId.
        /// </summary>
        public static void AddThingRows_FromType1(ref List<ThingWithPath> twpList, SharedListViewModel adapter, List<int> selectedIndices)
        {
            foreach (int i in selectedIndices)
            {
                if (i < adapter.Items.Count)
                {
                    ListItem_ThingType1 toAppendRow1 = adapter.Items.ElementAt(i) as ListItem_ThingType1;
                    AddSingleThingRow(ref twpList, toAppendRow1.EntityId, new JMPathItem(toAppendRow1));
                }
            }
        }

        /// <summary>
        /// Sums path items, not entries: entries holding 1 and 3 items give 4, and an empty list
        /// gives 0.
        /// </summary>
        public static int Count(ref List<ThingWithPath> twpList)
        {
            int ret = 0;

            foreach (var twp in twpList)
            {
                ret = ret + twp.Items.Count;
            }

            return ret;
        }
    }

    /// <summary>
    /// One loaded Thing with every path item it was added under. The constructor starts Items with
    /// exactly the one item passed in.
    /// </summary>
    public class ThingWithPath
    {
        public string entityID;
        public Thing thing;
        public List<JMPathItem> Items;

        public ThingWithPath(string entityID_, Thing thing_, JMPathItem item_)
        {
            entityID = entityID_;
            thing = thing_;
            Items = new List<JMPathItem>();
            Items.Add(item_);
        }

        /// <summary>
        /// Two items are equal when all three paths match ignoring case and both local flags match.
        /// String.Compare treats two null paths as equal. The loop stops at the first match, and an
        /// empty Items list gives false.
        /// </summary>
        public bool HasPathItem(JMPathItem item_)
        {
            bool ret = false;
            int i = 0;

            while (ret == false && i<this.Items.Count)
            {
                if (String.Compare(this.Items[i].rowPath, item_.rowPath, true) == 0 &&
                    String.Compare(this.Items[i].typeStatusPath, item_.typeStatusPath, true) == 0 &&
                    String.Compare(this.Items[i].propertiesPath, item_.propertiesPath, true) == 0 &&
                    this.Items[i].typeStatusAreLocal == item_.typeStatusAreLocal &&
                    this.Items[i].propertiesAreLocal == item_.propertiesAreLocal)
                {
                    ret = true;
                }
                i++;
            }

            return ret;
        }
    }

    /// <summary>
    /// Paths into a Thing's JSON, plus flags saying whether the type/status and properties parts
    /// are read from local data.
    /// </summary>
    public class JMPathItem
    {
        public string rowPath;
        public string typeStatusPath;
        public string propertiesPath;
        public bool typeStatusAreLocal;
        public bool propertiesAreLocal;

        /// <summary>
        /// Paths default to empty strings rather than null.
        /// </summary>
        public JMPathItem()
        {
            rowPath = "";
            typeStatusPath = "";
            propertiesPath = "";
            typeStatusAreLocal = false;
            propertiesAreLocal = false;
        }

        public JMPathItem(string rowPath_, string typeStatusPath_, string propertiesPath_, bool typeStatusAreLocal_, bool propertiesAreLocal_)
        {
            rowPath = rowPath_;
            typeStatusPath = typeStatusPath_;
            propertiesPath = propertiesPath_;
            typeStatusAreLocal = typeStatusAreLocal_;
            propertiesAreLocal = propertiesAreLocal_;
        }

        /// <summary>
        /// Copies every field, so later changes to this item's fields leave other unchanged.
        /// </summary>
        public JMPathItem(JMPathItem other)
        {
            this.rowPath = other.rowPath;
            this.typeStatusPath = other.typeStatusPath;
            this.propertiesPath = other.propertiesPath;
            this.typeStatusAreLocal = other.typeStatusAreLocal;
            this.propertiesAreLocal = other.propertiesAreLocal;
        }

        public JMPathItem(ListItem_ThingType1 item_)
        {
            rowPath = item_.RowPath;
            typeStatusPath = item_.TypeStatusNavPath;
            propertiesPath = item_.PropertiesNavPath;
            typeStatusAreLocal = item_.TypeStatusAreLocal;
            propertiesAreLocal = item_.PropertiesAreLocal;
        }

        /// <summary>
        /// Works on a copy, so pathItem is never modified. A null or empty path_ returns a plain
        /// copy. Otherwise path_ is resolved against either the row path or the properties path,
        /// chosen by isRowPath_, and the type/status path is left as it was.
        /// </summary>
        public static JMPathItem CombinePath(JMPathItem pathItem, string path_, bool isRowPath_)
        {
            JMPathItem jmPathItem = new JMPathItem(pathItem);

            if (!String.IsNullOrEmpty(path_))
            {
                if (isRowPath_)
                {
                    jmPathItem.rowPath = TCoreRoutines.AbsolutePathFrom(jmPathItem.rowPath, path_);
                }
                else
                {
                    jmPathItem.propertiesPath = TCoreRoutines.AbsolutePathFrom(jmPathItem.propertiesPath, path_);
                }
            }

            return jmPathItem;
        }
    }


    /// <summary>
    /// Holds one Thing and its action together with its path item, its index and count, a multi
    /// flag, a method name, and separate forward and back type, status and action strings.
    /// </summary>
    public class ThingToValidateAndActionItem
    {
        public ThingToValidateAndActionItem(ref Thing thing_, ref TStatusStackAction action_, JMPathItem pathItem_, int thingIndex_, int thingCount_, bool multi_, string methodName_, 
            string jmTypeForward_, string jmStatusForward_, string jmActionForward_, string jmTypeBack_, string jmStatusBack_, string jmActionBack_)
        {
            thing = thing_;
            action = action_;
            pathItem = pathItem_;
            thingIndex = thingIndex_;
            thingCount = thingCount_;
            multi = multi_;
            methodName = methodName_;
            jmTypeForward = jmTypeForward_;
            jmStatusForward = jmStatusForward_;
            jmActionForward = jmActionForward_;
            jmTypeBack = jmTypeBack_;
            jmStatusBack = jmStatusBack_;
            jmActionBack = jmActionBack_;
        }

        public Thing thing { get; set; }
        public TStatusStackAction action { get; set; }
        public JMPathItem pathItem { get; set; }
        public int thingIndex { get; set; }
        public int thingCount { get; set; }
        public bool multi { get; set; }
        public string methodName { get; set; }
        public string jmTypeForward { get; set; }
        public string jmStatusForward { get; set; }
        public string jmActionForward { get; set; }
        public string jmTypeBack { get; set; }
        public string jmStatusBack { get; set; }
        public string jmActionBack { get; set; }
    }
}
