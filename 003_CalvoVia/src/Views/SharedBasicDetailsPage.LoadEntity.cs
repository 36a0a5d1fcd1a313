/*
 * Loads the entity named by the start arguments from the local database and closes the form if an
 * ID was given but no record came back. Otherwise it fills one of two headers from the JSON node
 * at the first relative nav path. One is a type/status heading; the other is a deadline panel with
 * up to four coloured service chips and two parsed dates. It then rebuilds the scroll view with
 * one detail layout per element of the JSON array at the second nav path, wiring phone, SMS and
 * location taps. After the last layout is laid out, it scrolls to the entry named by "scrollto".
 * The method shares thing, __screenClosing, detailLayouts, detailScrollIndex and scrollAvailable
 * with the rest of the page.
 */
using System;
using System.Linq;


using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;

using SYREVIA.Core.Shared.Models;
using SYREVIA.ScriptLibrary;

namespace CalvoVia.Views
{
	public partial class SharedBasicDetailsPage : JMBasePage
	{
		//#####################################################################################################
		public void LoadEntityAndDisplayDetails()
		{
			// Cleared first so a failed lookup leaves thing null instead of keeping the entity
			// from an earlier load.
			this.thing = null;
			// Once closing has begun, nothing is loaded or drawn, so the close path is not entered
			// twice.
			if (this.__screenClosing)
				return;
			DBThing dbItem = DAL.GetDBThingFromDB(JM5StartArgs.EntityID);
			if (dbItem != null)
				this.thing = new Thing(dbItem);
			// The form closes only when an ID was supplied and no record matched it; with an empty
			// EntityID the method carries on.
			if ((this.thing == null) && (!String.IsNullOrEmpty(JM5StartArgs.EntityID)))
			{
				DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "SharedBasicDetailsPage:LoadEntityAndDisplayProfile(): closing due to no Thing");
				// Both flags are set before the close event is raised, so timer ticks and
				// transition buttons are ignored while the screen goes away.
				this.__screenClosing = true; this.PreventTimerAndScreenTransitionButtonClicks = true;
				this.OnJM5FormClose(this, new JM5FormResultEventArgs() { FromProcess = JM5StartArgs.ThisProcess, BackFlowType = StatusStackBackFlowType.none, ResultIsOK = false });
				return;
			}
			string color = "";
			string fgcolor = "";
			JToken navnode = null;
			// IsLocal_NavPath1 chooses whether nav path 1 is resolved against the entity's Data or
			// its LocalData.
			if (!this.IsLocal_NavPath1)
				navnode = TCoreRoutines.FindNode(this.thing.Data, this.RelativeNavPath_1);
			else
				navnode = TCoreRoutines.FindNode(this.thing.LocalData, this.RelativeNavPath_1);
			// Only this action type uses the type1 heading; every other action type gets the
			// deadline panel.
			if (this.statusStackActionType == StatusStackActionType.TypeAndStatusAsHeadingWithThingAndSiblingSubEntities)
			{
				this.relativeLayout_details_top_type1.IsVisible = true;
				this.relativeLayout_details_top_deadline.IsVisible = false;
				// Tracks whether any of the five heading fields showed text; the code treats
				// DisplayOneTextField's result as that flag, and if all five come back false the
				// whole heading is hidden.
				bool shownAnyHeaderInfo = false;
				if (this.DisplayOneTextField(this.textview_details_heading_topleft, navnode, "topleft")) { shownAnyHeaderInfo = true; }
				if (this.DisplayOneTextField(this.textview_details_heading_topright, navnode, "topright")) { shownAnyHeaderInfo = true; }

				bool shownAnyHeaderLineInfo = false;
				if (this.DisplayOneTextField(this.textview_details_heading_middleleft, navnode, "middleleft")) { shownAnyHeaderInfo = true; shownAnyHeaderLineInfo = true; }
				if (this.DisplayOneTextField(this.textview_details_heading_middleright, navnode, "middleright")) { shownAnyHeaderInfo = true; shownAnyHeaderLineInfo = true;}
				// The second heading line is hidden when neither middle field showed anything.
				if (!shownAnyHeaderLineInfo) { this.group_line2.IsVisible = false; }
				if (this.DisplayOneTextField(this.textview_details_heading_text, navnode, "text"))
				{
					shownAnyHeaderInfo = true;
				}
				if (!shownAnyHeaderInfo)
				{
					this.relativeLayout_details_top_type1.IsVisible = false;
				}
			}
			else
			{
				this.relativeLayout_details_top_type1.IsVisible = false;
				this.relativeLayout_details_top_deadline.IsVisible = true;
				// The fourth argument is passed as a fallback for the title label.
				this.DisplayOneTextField(this.textview_details_deadline_titlelabel, navnode, "titlelabel", "Type:");
				String str;
				String[] delimiters;
				// When the nav node has no "title", the type ref id and status are read from the
				// entity at MainPathItem and handed to the shared status-name lookup.
				if (string.IsNullOrEmpty(this.TokenOrDefault(navnode, "title", "")))
				{
					String jmrefid = "";
					String status = "";
					ThingHelper.GetJMTypeAndStatus(ref this.thing, this.MainPathItem, out jmrefid, out status);
					SingletonSharedData.Instance.Locked_StatusStackStatusDisplayName(jmrefid, status);
				}
				this.DisplayOneTextField(this.textview_details_deadline_title, navnode, "title");
				this.DisplayOneTextField(this.textview_details_deadline_label1, navnode, "label1", "Service:");
				// All chips and commas start hidden, so chips left from an earlier load disappear
				// when this entity has fewer services.
				this.textview_details_deadline_service1.IsVisible = false;
				this.textview_details_deadline_service2.IsVisible = false;
				this.textview_details_deadline_service3.IsVisible = false;
				this.textview_details_deadline_service4.IsVisible = false;
				this.textview_details_deadline_comma1.IsVisible = false;
				this.textview_details_deadline_comma2.IsVisible = false;
				this.textview_details_deadline_comma3.IsVisible = false;
				str = "";
				// from.AllServices is split on ';', so "A;B;C" gives three chips joined by two
				// commas. Split always returns at least one element, so a missing value yields one
				// chip holding "  ".
				delimiters = (((this.thing.LocalData["from"] != null) && (this.thing.LocalData["from"]["AllServices"] != null)) ? (String)this.thing.LocalData["from"]["AllServices"] : "").Split(';');
				if (delimiters.Length > 0)
				{
					this.textview_details_deadline_service1.IsVisible = true;
					str = delimiters[0];
					// White background and grey foreground are the defaults; the "servicecolours"
					// lookup may overwrite both through the ref arguments.
					color = "255,255,255"; fgcolor = "128,128,128";
					String styleFlags = "BOLD";
					SingletonSharedData.Instance.Locked_SyncList_BGColourWithNiceFGString("servicecolours", str, ref color, ref fgcolor);
					this.textview_details_deadline_service1.Text = (" " + str + " ");
					UIHelper.SetTextColorsAndTypeFace(this.textview_details_deadline_service1, color, fgcolor, styleFlags);
					if (delimiters.Length > 1)
					{
						this.textview_details_deadline_comma1.IsVisible = true;
						this.textview_details_deadline_service2.IsVisible = true;
						str = delimiters[1];
						color = "255,255,255"; fgcolor = "128,128,128";
						SingletonSharedData.Instance.Locked_SyncList_BGColourWithNiceFGString("servicecolours", str, ref color, ref fgcolor);
						this.textview_details_deadline_service2.Text = (" " + str + " ");
						UIHelper.SetTextColorsAndTypeFace(this.textview_details_deadline_service2, color, fgcolor, styleFlags);

						if (delimiters.Length > 2)
						{
							this.textview_details_deadline_comma2.IsVisible = true;
							this.textview_details_deadline_service3.IsVisible = true;
							str = delimiters[2];
							color = "255,255,255"; fgcolor = "128,128,128";
							SingletonSharedData.Instance.Locked_SyncList_BGColourWithNiceFGString("servicecolours", str, ref color, ref fgcolor);
							this.textview_details_deadline_service3.Text = (" " + str + " ");
							UIHelper.SetTextColorsAndTypeFace(this.textview_details_deadline_service3, color, fgcolor, styleFlags);

							// Entries after the fourth are not shown.
							if (delimiters.Length > 3)
							{
								this.textview_details_deadline_comma3.IsVisible = true;
								this.textview_details_deadline_service4.IsVisible = true;
								str = delimiters[3];
								color = "255,255,255"; fgcolor = "128,128,128";
								SingletonSharedData.Instance.Locked_SyncList_BGColourWithNiceFGString("servicecolours", str, ref color, ref fgcolor);
								this.textview_details_deadline_service4.Text = (" " + str + " ");
								UIHelper.SetTextColorsAndTypeFace(this.textview_details_deadline_service4, color, fgcolor, styleFlags);
							}
						}
					}
				}
				// Each section is visible only if its label or its text showed something; the flag
				// is reset before each section.
				bool anySectionInfo = false;
				if (this.DisplayOneTextField(this.textview_details_deadline_label2, navnode, "label2")) { anySectionInfo = true; }
				if (this.DisplayOneTextField(this.textview_details_deadline_text2, navnode, "text2")) { anySectionInfo = true; }
				this.stacklayoutsection2.IsVisible = anySectionInfo;
				
				anySectionInfo = false;
				if (this.DisplayOneTextField(this.textview_details_deadline_label3, navnode, "label3")) { anySectionInfo = true; }
				if (this.DisplayOneTextField(this.textview_details_deadline_text3, navnode, "text3")) { anySectionInfo = true; }
				this.stacklayoutsection3.IsVisible = anySectionInfo;

				anySectionInfo = false;
				if (this.DisplayOneTextField(this.textview_details_deadline_label3b, navnode, "label3b")) { anySectionInfo = true; }
				if (this.DisplayOneTextField(this.textview_details_deadline_text3b, navnode, "text3b")) { anySectionInfo = true; }
				this.stacklayoutsection3b.IsVisible = anySectionInfo;
				// The pickup and ETD labels get fixed text and are set bold, with empty colour
				// strings passed.
				this.textview_details_deadline_label5l.Text = "P/U:";
				UIHelper.SetTextColorsAndTypeFace(this.textview_details_deadline_label5l, "", "", "BOLD");
				this.textview_details_deadline_label5r.Text = "ETD:";
				UIHelper.SetTextColorsAndTypeFace(this.textview_details_deadline_label5r, "", "", "BOLD");
				DateTime tempDate = DateTime.Now;
				DateTime? nullableDate;
				// from.RTETD must match "yyyy-MM-dd HH:mm:ss" exactly. A null provider means
				// current-culture rules, and a missing "from", a missing value or a mismatch all
				// give a null date.
				if (DateTime.TryParseExact((String)(this.thing.LocalData["from"]?["RTETD"]),
												"yyyy-MM-dd HH:mm:ss",
												null,
												System.Globalization.DateTimeStyles.None,
												out tempDate))
					nullableDate = tempDate;
				else
					nullableDate = null;
				// The pickup date passes -1 as the last argument, while the ETD call below passes
				// 15.
				this.MakeSensibleReadableDate(nullableDate, this.textview_details_deadline_smalllabel4l, this.textview_details_deadline_text5l, this.textview_details_deadline_label5l, -1);
				if (DateTime.TryParseExact((String)(this.thing.LocalData["to"]?["RTETD"]),
												"yyyy-MM-dd HH:mm:ss",
												null,
												System.Globalization.DateTimeStyles.None,
												out tempDate))
					nullableDate = tempDate;
				else
					nullableDate = null;
				this.MakeSensibleReadableDate(nullableDate, this.textview_details_deadline_smalllabel4r, this.textview_details_deadline_text5r, this.textview_details_deadline_label5r, 15);
			}
			// Old detail layouts are removed so a reload does not stack a second copy under the
			// first.
			if (this.layoutInScrollView.Children.Count > 0)
				this.layoutInScrollView.Children.Clear();
			// The two top heading labels are shown or hidden as a pair, based on whatever text
			// they currently hold.
			if (string.IsNullOrEmpty(this.textview_details_heading_topleft.Text) && string.IsNullOrEmpty(this.textview_details_heading_topright.Text))
			{
				this.textview_details_heading_topleft.IsVisible = false;
				this.textview_details_heading_topright.IsVisible = false;
			}
			else
			{
				this.textview_details_heading_topleft.IsVisible = true;
				this.textview_details_heading_topright.IsVisible = true;
			}
			this.scrollAvailable = false;
			// A missing "scrollto" gives -1, which skips the scroll below; Convert.ToInt32 throws
			// on non-numeric text.
			this.detailScrollIndex = System.Convert.ToInt32(this.TokenOrDefault(navnode, "scrollto", "-1"));
			// detailLayouts mirrors the scroll view's children in order, so their heights can be
			// summed for the scroll offset.
			this.detailLayouts.Clear();
			JToken items = null;
			if (!this.IsLocal_NavPath2)
				items = TCoreRoutines.FindNode(this.thing.Data, this.RelativeNavPath_2);
			else
				items = TCoreRoutines.FindNode(this.thing.LocalData, this.RelativeNavPath_2);
			// Only a JArray produces layouts; any other node leaves the scroll view empty.
			if ((items != null) && (items is Newtonsoft.Json.Linq.JArray))
			{
				for (int idx = 0; idx < items.Count(); idx++)
				{
					dynamic item = items[idx];

					GroupHeaderWithPhoneGPSAndDetail newLayout = new GroupHeaderWithPhoneGPSAndDetail();
					StackLayout group_main = newLayout.Group_Main;
					StackLayout group_line1 = newLayout.Group_Line1;
					Label group_topleft = newLayout.Group_topleft;
					Label group_topright = newLayout.Group_topright;
					Image imagePhone = newLayout.ImagePhone;
					Image imageSMS = newLayout.ImageSMS;
					Image imageLocation = newLayout.ImageLocation;
					StackLayout group_line2 = newLayout.Group_Line2;
					Label group_middleleft = newLayout.Group_middleleft;
					Label group_middleright = newLayout.Group_middleright;
					Image imageMiddleRight1 = newLayout.ImageMiddleRight1;
					Image imageMiddleRight2 = newLayout.ImageMiddleRight2;
					Image imageMiddleRight3 = newLayout.ImageMiddleRight3;
					Label group_text = newLayout.Group_text;

					// "bgcolour" is parsed with the RGB colour-string helper and applied to the
					// layout's main group.
					String hexBorderColor = this.TokenOrDefault(item, "bgcolour", "");
					if (!String.IsNullOrEmpty(hexBorderColor))
					{
						group_main.BackgroundColor = UIHelper.ColorFromRGBColourString(hexBorderColor);
					}
					bool anyLine1Controls = false;
					if (this.DisplayOneTextField(group_topleft, item, "topleft"))
					{
						anyLine1Controls = true;
					}
					if (this.DisplayOneTextField(group_topright, item, "topright"))
					{
						anyLine1Controls = true;
					}

					String filenameString = "";
					// The value is kept in the image's StyleId, and the tapped image is passed as
					// sender to the shared click handler.
					filenameString = this.TokenOrDefault(item, "phone", "");
					if (!String.IsNullOrEmpty(filenameString))
					{
						imagePhone.StyleId = filenameString;
						imagePhone.IsVisible = true;
						TapGestureRecognizer fileTapGesture = new TapGestureRecognizer();
						fileTapGesture.Tapped += (obj, e) =>
						{
							dyn_Phone_Click(obj, e);
						};
						imagePhone.GestureRecognizers.Add(fileTapGesture);
						anyLine1Controls = true;
					}
					else
					{
						imagePhone.IsVisible = false;
					}
					filenameString = this.TokenOrDefault(item, "sms", "");
					if (!String.IsNullOrEmpty(filenameString))
					{
						String smstextstring = this.TokenOrDefault(item, "smstext", "");
						// SMS text is appended after a '|', so number "123" with text "Hi" becomes
						// "123|Hi"; without text only the number is stored.
						filenameString = filenameString + (String.IsNullOrEmpty(smstextstring) ? "" : "|" + smstextstring);
						imageSMS.StyleId = filenameString;
						imageSMS.IsVisible = true;
						TapGestureRecognizer fileTapGesture = new TapGestureRecognizer();
						fileTapGesture.Tapped += (obj, e) =>
						{
							dyn_SMS_Click(obj, e);
						};
						imageSMS.GestureRecognizers.Add(fileTapGesture);
						anyLine1Controls = true;
					}
					else
					{
						imageSMS.IsVisible = false;
					}
					// "gps" takes priority; "location" is read only when "gps" is empty, and it
					// shares the same image but uses a different handler.
					filenameString = this.TokenOrDefault(item, "gps", "");
					if (!String.IsNullOrEmpty(filenameString))
					{
						imageLocation.StyleId = filenameString;
						imageLocation.IsVisible = true;
						TapGestureRecognizer fileTapGesture = new TapGestureRecognizer();
						fileTapGesture.Tapped += (obj, e) =>
						{
							dyn_LocationGPS_Click(obj, e);
						};
						imageLocation.GestureRecognizers.Add(fileTapGesture);
						anyLine1Controls = true;
					}
					else
					{
						filenameString = this.TokenOrDefault(item, "location", "");
						if (!String.IsNullOrEmpty(filenameString))
						{
							imageLocation.StyleId = filenameString;
							imageLocation.IsVisible = true;
							TapGestureRecognizer fileTapGesture = new TapGestureRecognizer();
							fileTapGesture.Tapped += (obj, e) =>
							{
								dyn_Location_Click(obj, e);
							};
							imageLocation.GestureRecognizers.Add(fileTapGesture);
							anyLine1Controls = true;
						}
						else
						{
							imageLocation.IsVisible = false;
						}
					}
					if (!anyLine1Controls)
					{
						group_line1.IsVisible = false;
					}
					bool anyLine2Controls = false;
					if (this.DisplayOneTextField(group_middleleft, item, "middleleft"))
					{
						anyLine2Controls = true;
					}
					if (this.DisplayOneTextField(group_middleright, item, "middleright"))
					{
						anyLine2Controls = true;
					}
					if (this.DisplayOneImageField(imageMiddleRight1, item, "imagemiddleright1"))
					{
						anyLine2Controls = true;
					}
					if (this.DisplayOneImageField(imageMiddleRight2, item, "imagemiddleright2"))
					{
						anyLine2Controls = true;
					}
					if (this.DisplayOneImageField(imageMiddleRight3, item, "imagemiddleright3"))
					{
						anyLine2Controls = true;
					}
					if (!anyLine2Controls)
					{
						group_line2.IsVisible = false;
					}
					// The body text is shown regardless of the line flags, and its result is
					// ignored.
					this.DisplayOneTextField(group_text, item, "text");
					this.layoutInScrollView.Children.Add(newLayout);
					this.detailLayouts.Add(newLayout);
					// Only the last layout gets the handler, because the offset needs the heights
					// of the earlier layouts, which are known once the last one has been laid out.
					if (idx == items.Count() - 1)
					{
						newLayout.LayoutChanged += (obj, e) =>
						{
							// LayoutChanged can fire on every later layout pass, so the scroll may
							// run again each time.
							this.scrollAvailable = true;
							if (this.detailScrollIndex >= 0)
							{
								Device.BeginInvokeOnMainThread(() =>
								{
									double posY = 0;
									// posY is the total height of the layouts before the target;
									// index 2 with heights 80 and 120 gives 200. An index past the
									// list just sums every layout.
									for (int x = 0; x < this.detailScrollIndex; x++)
									{
										if (x < this.detailLayouts.Count)
											posY += this.detailLayouts[x].Height;
									}
									// The scroll is not animated and its task is not awaited.
									this.scrollView_details_groups.ScrollToAsync(0, posY, false);
								});
							}
							this.scrollAvailable = true;
						};
					}
				}
			}
		}
		//#####################################################################################################
	}
}
