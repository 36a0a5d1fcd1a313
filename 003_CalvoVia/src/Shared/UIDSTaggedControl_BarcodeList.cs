/*
 * Keeps the list of barcodes scanned into one form control and turns it into text for the rest of
 * the form. OnBarcode upper-cases each scan. It puts a new barcode at the top, or moves a repeated
 * one to the top with a fresh scan time. DeleteSelected removes the selected row. Both keep
 * SelectedItemIndex and the list view's selected item on row 0 while rows remain. TEMPVMItems is
 * the shared state: CheckRequiredMet counts it against the configured limits, and GetValue renders
 * it in several formats. SetValue needs listView assigned first, because it binds the collection
 * and calls SortAndSelectTop, which replaces TEMPVMItems with a newest-first copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Xamarin.Forms;
using Newtonsoft.Json;

using SYREVIA.Core.Shared;
using SYREVIA.ScriptLibrary;

namespace CalvoVia.Shared
{
    public class UIDSTaggedControl_BarcodeList : UIDSTrackedControl
    {
        public ListView listView { get; set; } = null;
        public StackLayout stackBottom { get; set; } = null;
        public Image imageDelete { get; set; } = null;

        public Color listRowBGColour;
        public Color listRowSelectedBGColour;

        /// <summary>
        /// -1 means no row is selected; any other value is an index into TEMPVMItems.
        /// </summary>
        public int SelectedItemIndex = -1;
        /// <summary>
        /// Newest scans stay first because OnBarcode inserts at index 0. SortAndSelectTop swaps in
        /// a new instance, so a reference held to the old collection no longer sees changes.
        /// </summary>
        public ObservableCollection<ListItem_Barcode> TEMPVMItems = new ObservableCollection<ListItem_Barcode>();

        /// <summary>
        /// Checks only when the control is required. The minimum and maximum come from the first
        /// editable and are tested in that order, and then an empty list fails on its own. For
        /// example, a minimum of 2 with one scan fails with "At least 2 scans are required for
        /// &lt;Tag&gt;". Passing increments MetCounter and returns true; failing fills the alert
        /// texts and returns false.
        /// </summary>
        public override bool CheckRequiredMet(ref int MetCounter, ref string alertTitle_, ref string alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
        {
            if (this.control.Required.GetValueOrDefault(false))
            {
                // A null list counts as below the minimum.
                if (this.control.Editables[0].MinNumericValue != null && (this.TEMPVMItems == null || TEMPVMItems.Count < this.control.Editables[0].MinNumericValue))
                {
                    alertTitle_ = !String.IsNullOrEmpty(this.control.AlertTitle) ? this.control.AlertTitle : "Invalid";
                    alertText_ = !String.IsNullOrEmpty(this.control.AlertText) ? this.control.AlertText : (String.Format("At least {0} scan{1} required for {2}", this.control.Editables[0].MinNumericValue, (this.control.Editables[0].MinNumericValue == 1 ? " is" : "s are"), this.Tag));
                    return false; //and stop checking requests
                }
                // A null list also fails when a maximum is set.
                if (this.control.Editables[0].MaxNumericValue != null && (this.TEMPVMItems == null || TEMPVMItems.Count > this.control.Editables[0].MaxNumericValue))
                {
                    alertTitle_ = !String.IsNullOrEmpty(this.control.AlertTitle) ? this.control.AlertTitle : "Invalid";
                    alertText_ = !String.IsNullOrEmpty(this.control.AlertText) ? this.control.AlertText : (String.Format("A maximum of {0} scan{1} required for {2}", this.control.Editables[0].MaxNumericValue, (this.control.Editables[0].MaxNumericValue == 1 ? " is" : "s are"), this.Tag));
                    return false; //and stop checking requests
                }

                // Catches an empty list when no minimum is configured or the minimum is 0.
                if (this.TEMPVMItems.Count == 0)
                {
                    alertTitle_ = !String.IsNullOrEmpty(this.control.AlertTitle) ? this.control.AlertTitle : "Invalid";
                    alertText_ = !String.IsNullOrEmpty(this.control.AlertText) ? this.control.AlertText : (String.Format("At least {0} scan{1} required for {2}", 1, " is", this.Tag));
                    return false;
                }

                MetCounter++; //and continue...
            }

            return true;
        }

        /// <summary>
        /// The specific_ key is compared case-insensitively through ToUpper. An empty key gives the
        /// XML-attribute form, and an unrecognised key falls through to the base control.
        /// </summary>
        public override string GetValue(String specific_ = "")
        {
            String retVal = "";

            if (String.IsNullOrEmpty(specific_) || specific_.ToUpper() == "XMLATTRIBUTES")
            {
                retVal = "<bc>";
                for (int i = 0; i < TEMPVMItems.Count; i++)
                {
                    ListItem_Barcode l = TEMPVMItems.ElementAt(i);
                    // The scan time uses the fixed pattern dd-MMM-yyyy HH:mm:ss.fff, and a missing
                    // time gives an empty t attribute.
                    retVal += "<b bc=\"" + l.Barcode.AsXMLText(true) + "\" t=\"" +
                        (l.ScanTime == null ? "" : l.ScanTime.Value.ToString("dd-MMM-yyyy HH:mm:ss.fff")).AsXMLText(true) + "\" st=\"" + Convert.ToString(l.Status).AsXMLText(true) + "\" />";
                }
                retVal += "</bc>";
            }
            else if (specific_.ToUpper() == "XMLELEMENTS")
            {
                retVal = "<bc>";
                for (int i = 0; i < TEMPVMItems.Count; i++)
                {
                    ListItem_Barcode l = TEMPVMItems.ElementAt(i);
                    retVal += "<b><bc>" + l.Barcode.AsXMLText(false) + "</bc><t>" + (l.ScanTime == null ? "" : l.ScanTime.Value.ToString("dd-MMM-yyyy HH:mm:ss.fff")).AsXMLText(false) +
                        "</t><st>" + Convert.ToString(l.Status).AsXMLText(false) + "</st></b>";
                }
                retVal += "</bc>";
            }
            else if (specific_.ToUpper() == "SIMPLE")
            {
                // Joins barcodes with "|" and replaces any "|" inside a barcode with "_" so the
                // separator stays unambiguous. For example, "A|1" and "B" give "A_1|B".
                retVal = "";
                for (int i = 0; i < TEMPVMItems.Count; i++)
                {
                    ListItem_Barcode l = TEMPVMItems.ElementAt(i);
                    if (!String.IsNullOrEmpty(retVal))
                        retVal += "|";
                    retVal += l.Barcode.Replace("|", "_");
                }
            }
            else if (specific_.ToUpper() == "JSON")
            {
                // Serialises every entry with its scan time, status, image sources, colours and
                // sort id under a single "barcodes" array.
                retVal = JsonConvert.SerializeObject(new
                {
                    barcodes = TEMPVMItems.ToList().Select(bc => new { barcode = bc.Barcode, barcode_t = bc.ScanTime, barcode_st = bc.Status, leftImg = bc.LeftImageSource, rightImg = bc.RightImageSource, backColour = bc.BarcodeBGColour, foreColour = bc.BarcodeFGColour, sortid = bc.SortID }).ToList()
                });
            }
            else if(specific_.ToUpper() == "DATACAPTURE")
            {
                // Writes one barcode per line with CRLF after each one, the last included; an
                // empty list gives an empty string.
                retVal = "";
                for (int i = 0; i < TEMPVMItems.Count; i++)
                {
                    ListItem_Barcode l = TEMPVMItems.ElementAt(i);
                    if (!String.IsNullOrEmpty(retVal))
                        retVal += "\r\n";
                    retVal += l.Barcode.Replace("|", "_");
                }
                if (!String.IsNullOrEmpty(retVal))
                    retVal += "\r\n";
            }
            else
                retVal = base.GetValue(specific_);

            return retVal;
        }

        public override bool SetValue(string value_, string specific_ = "")
        {
            // Rebinds the list view before sorting, which dereferences listView, so the view must
            // already be assigned.
            this.listView.ItemsSource = TEMPVMItems;
            this.SortAndSelectTop();

            return base.SetValue(value_, specific_);
        }

        /// <summary>
        /// Returns "scanok" for a new barcode, or "" when playBeep is false, and "scanedit" for a
        /// repeat. Matching happens after upper-casing, so "abc" and "ABC" are the same entry.
        /// </summary>
        public string OnBarcode(string barcode_, bool playBeep)
        {
            string retCode = playBeep ? "scanok" : "";
            // With no collection, the scan is dropped but the code is still returned.
            if (TEMPVMItems == null)
                return retCode;

            barcode_ = barcode_.ToUpper();
            int index = this.FindBarcode(barcode_);
            if (index == -1)
            {
                DateTime? LastLocationReadTime;
                double lastLatitude;
                double lastLongitude;
                // Reads the last known position and its read time from shared data, passing 60 as
                // the recency argument; the new entry stores these values.
                SingletonSharedData.Instance.Locked_LocationIsRecent(60, out lastLatitude, out lastLongitude, out LastLocationReadTime);

                ListItem_Barcode newBC = new ListItem_Barcode(barcode_, DateTime.Now, lastLatitude, lastLongitude, LastLocationReadTime, 0, "", "", "", "", "", "", this.listRowBGColour, this.listRowSelectedBGColour);
                // Both branches leave the new entry at index 0.
                if (TEMPVMItems.Count == 0)
                    TEMPVMItems.Add(newBC);
                else
                    TEMPVMItems.Insert(0, newBC);
                this.SelectedItemIndex = 0;
            }
            else if (index == 0)
            {
                // A repeat of the top row only re-selects it; its scan time is not refreshed.
                if (this.SelectedItemIndex != 0)
                {
                    this.SelectedItemIndex = 0;
                    this.listView.SelectedItem = TEMPVMItems[SelectedItemIndex];
                }
                retCode = "scanedit";
            }
            else
            {
                // A repeat further down is moved to the top, and its scan time is updated to now.
                ListItem_Barcode scn = TEMPVMItems.ElementAt(index);
                TEMPVMItems.RemoveAt(index);
                scn.ScanTime = DateTime.Now;
                if (TEMPVMItems.Count == 0)
                    TEMPVMItems.Add(scn);
                else
                    TEMPVMItems.Insert(0, scn);
                this.SelectedItemIndex = 0;
                retCode = "scanedit";
            }

            // Syncs the list view's highlighted row with the index chosen above.
            if (this.SelectedItemIndex != -1)
                this.listView.SelectedItem = this.TEMPVMItems[this.SelectedItemIndex];

            return retCode;
        }

        /// <summary>
        /// Returns "scandelete" when a row was removed and "" when there is no valid selection.
        /// After a removal, the selection moves to the new top row, or to -1 when the list is
        /// empty.
        /// </summary>
        public string DeleteSelected()
        {
            String retCode = "";
            if (this.TEMPVMItems != null && this.SelectedItemIndex > -1 && this.SelectedItemIndex < this.TEMPVMItems.Count)
            {
                ListItem_Barcode l = this.TEMPVMItems.ElementAt(this.SelectedItemIndex);
                this.TEMPVMItems.RemoveAt(this.SelectedItemIndex);
                this.SelectedItemIndex = -1;
                if (this.TEMPVMItems.Count > 0)
                    this.SelectedItemIndex = 0;
                if (this.SelectedItemIndex != -1)
                    this.listView.SelectedItem = this.TEMPVMItems[this.SelectedItemIndex];
                retCode = "scandelete";
            }
            return retCode;
        }

        /// <summary>
        /// Orders by ScanTime newest first, then by barcode ascending; a null ScanTime sorts last.
        /// For example, B 10:00, A 10:05 and A 10:00 become A 10:05, A 10:00, B 10:00.
        /// </summary>
        private void SortAndSelectTop()
        {
            if (TEMPVMItems != null)
            {
                // Creates a new collection instance, so ItemsSource has to be reassigned on the
                // next line.
                TEMPVMItems = new ObservableCollection<ListItem_Barcode>(TEMPVMItems.OrderByDescending(i => (i.ScanTime)).ThenBy(i => (i.Barcode)));
                SelectedItemIndex = -1;
                this.listView.ItemsSource = TEMPVMItems;
                if (TEMPVMItems.Count > 0)
                    SelectedItemIndex = 0;
                if (this.SelectedItemIndex != -1)
                    this.listView.SelectedItem = this.TEMPVMItems[this.SelectedItemIndex];
            }
        }

        /// <summary>
        /// Linear scan using an exact, case-sensitive comparison; returns the index of the first
        /// match, or -1.
        /// </summary>
        private int FindBarcode(String barcode_)
        {
            int retVal = -1;

            int i = 0;
            int cnt = TEMPVMItems.Count;
            while (retVal == -1 && i < cnt)
            {
                if (TEMPVMItems.ElementAt(i).Barcode == barcode_)
                    retVal = i;
                else
                    i++;
            }
            return retVal;
        }

    }
}
