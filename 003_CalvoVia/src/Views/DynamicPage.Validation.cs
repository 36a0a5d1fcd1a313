/*
 * Checks the tracked controls of a dynamic screen and publishes what they captured into the shared
 * global variable cache under keys that start with "UI_". ValidateControls works in three phases.
 * First it checks only the controls of the editable-is-required type. Then it encodes the
 * page-level signature and photo-draw bitmap. Last it walks every tracked control again, calls
 * CheckRequiredMet and writes values whose shape depends on the control type. CopySignatureAsync
 * renders one signature control to a base64 PNG for that last phase, and the click handler toggles
 * a label-checkbox-edit control found by its StyleId.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using CalvoVia.Shared;
using SYREVIA.ScriptLibrary;

using Newtonsoft.Json;
using ZXing.Net.Mobile.Forms;

using Essentials = Xamarin.Essentials;
using SkiaSharp;
using Plugin.Media.Abstractions;
using Plugin.Media;
using SignaturePad.Forms;
using dotMorten.Xamarin.Forms;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CalvoVia.Views
{
	public partial class DynamicPage : JMBasePage
	{
		/// <summary>
		/// Returns true when every check passes. valid only becomes false inside the raiseAlerts
		/// branches, so with raiseAlerts false the method returns true even when a requirement
		/// fails. In that case it still clears the cache keys of each control and fills the keys of
		/// the controls that passed.
		/// </summary>
		private bool ValidateControls(bool raiseAlerts)
        {
			bool valid = true;
			// Both lists are reused across controls and cleared before each CheckRequiredMet call,
			// so one control's captured values never carry into the next; captureList is filled
			// with the captured values that later branches index.
			List<string> requireList = new List<string>();
			List<string> captureList = new List<string>();

			int i;
			// valid is part of the loop condition, so the first failure that raises an alert ends
			// this pass.
			for (i = 0; valid && i < TrackedControls.Count; i++)
			{
				// Only controls of this type are checked in the first pass; their captured values
				// are discarded here and captured again in the second pass.
				if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicEditableIsRequired)
				{
					string alertTitle = "";
					string alertText = "";
					requireList.Clear();
					captureList.Clear();
					int numRequired = 0;
					if (!TrackedControls[i].CheckRequiredMet(ref numRequired, ref alertTitle, ref alertText, ref requireList, ref captureList))
					{
						if (raiseAlerts)
						{
							valid = false;
							// The title falls back to "Invalid", and the text falls back from
							// AlertText to Tag plus " is required", then to GroupID plus " is
							// required"; e.g. an empty AlertText with Tag "Notes" gives "Notes is
							// required". The returned Task is not awaited, so the method carries
							// on while the alert shows.
							DisplayAlert(!string.IsNullOrEmpty(TrackedControls[i].control.AlertTitle) ? TrackedControls[i].control.AlertTitle : "Invalid",
								!string.IsNullOrEmpty(TrackedControls[i].control.AlertText) ? TrackedControls[i].control.AlertText :
								!string.IsNullOrEmpty(TrackedControls[i].Tag) ? TrackedControls[i].Tag + " is required" : TrackedControls[i].control.GroupID + " is required", "OK");
						}
					}
				}
			}

			// Signature settings come from the first page only. Both keys are emptied first so
			// that a required-but-blank pad leaves them empty.
			if (valid && dynamicScreen.Pages[0].ShowSignature)
			{
				SingletonSharedData.Instance.globalVariableCache["UI_SIGNATURE_POINTS"] = "";
				SingletonSharedData.Instance.globalVariableCache["UI_SIGNATURE"] = "";

				// When the pad is required and blank but raiseAlerts is false, nothing is encoded
				// and the keys stay empty.
				if (dynamicScreen.Pages[0].SignatureRequired && signaturePadView.IsBlank)
				{
					if (raiseAlerts)
					{
						valid = false;
						DisplayAlert("Invalid", "Signature is required", "OK");
					}
				}
				else
				{
					// Points are encoded as a header "width,height|" followed by "x,y;" pairs, all
					// divided by 4 and floored, with consecutive duplicates dropped and "-1,-1;"
					// marking each stroke break. A 300x150 pad gives "75,37|", and points
					// (10,10),(11,11),(14,12) become (2,2),(2,2),(3,3), which are written as
					// "2,2;3,3;".
					Point newPoint = new Point(-1, -1);
					Point lastPoint = new Point(-1, -1);
					int scale = 4;
					string sigPoints = Convert.ToInt32(Math.Floor(Convert.ToDecimal(signaturePadView.Width) / scale)) + "," +
						Convert.ToInt32(Math.Floor(Convert.ToDecimal(signaturePadView.Height) / scale)) + "|";
					foreach (var signatureSketch in signaturePadView.Points)
					{
						if (signatureSketch.IsEmpty)
						{
							sigPoints += "-1,-1;";
							// Resetting lastPoint after a break makes sure the first point of the
							// next stroke is always written, even when it lands on the last point
							// of the previous stroke.
							lastPoint.X = -1;
							lastPoint.Y = -1;
						}
						else
						{
							newPoint.X = Convert.ToInt32(Math.Floor(signatureSketch.X / scale));
							newPoint.Y = Convert.ToInt32(Math.Floor(signatureSketch.Y / scale));
							if ((newPoint.X != lastPoint.X) || (newPoint.Y != lastPoint.Y))
							{
								lastPoint.X = newPoint.X;
								lastPoint.Y = newPoint.Y;
								sigPoints += newPoint.X + "," + newPoint.Y + ";";
							}
						}
					}

					string sig = "";
					// Without SignatureUseImage, sig stays empty and only the point string is
					// stored; with it, the call blocks on Result and the PNG bytes are
					// base64-encoded.
					if (dynamicScreen.Pages[0].SignatureUseImage)
					{
						// Save Image
						MemoryStream ms = new MemoryStream();
						signaturePadView.GetImageStreamAsync(SignatureImageFormat.Png, true, true).Result.CopyTo(ms);
						sig = Convert.ToBase64String(ms.ToArray());
					}
					GC.Collect();
					SingletonSharedData.Instance.globalVariableCache["UI_SIGNATURE_POINTS"] = sigPoints;
					SingletonSharedData.Instance.globalVariableCache["UI_SIGNATURE"] = sig;
				}
			}

			if (valid && dynamicScreen.Pages[0].ShowPhotoDraw)
			{
				SingletonSharedData.Instance.globalVariableCache["UI_PHOTODRAW"] = "";

				// The photo counts as missing when either the background bitmap or the drawn
				// bitmap is null.
				if (dynamicScreen.Pages[0].PhotoDrawRequired && (this.bgBitmap==null || this.saveBitmap==null))
				{
					if (raiseAlerts)
					{
						valid = false;
						DisplayAlert("Invalid", "Photo is required", "OK");
					}
				}
				else
				{
					string sig = "";
					// The if guards both using statements, so an absent saveBitmap on an optional
					// photo leaves UI_PHOTODRAW empty instead of encoding anything.
					if (saveBitmap != null)
					using (SKImage image1 = SKImage.FromBitmap(saveBitmap))
					using (SKData data = image1.Encode())
					{
						MemoryStream ms = new MemoryStream();
						data.AsStream().CopyTo(ms);
						sig = Convert.ToBase64String(ms.ToArray());
					}
					GC.Collect();
					SingletonSharedData.Instance.globalVariableCache["UI_PHOTODRAW"] = sig;
				}
			}
			
			// The second pass covers every control, including those already checked in the first
			// pass. A failure with raiseAlerts returns false at once, so the controls after it
			// keep whatever cache values they had before.
			for (i = 0; valid && i < TrackedControls.Count; i++)
			{
				string tagUsed = TrackedControls[i].Tag;

				string alertTitle = "";
				string alertText = "";
				requireList.Clear();
				captureList.Clear();
				int numRequired = 0;
				// validLocal stays false when CheckRequiredMet fails without alerts; each type
				// branch below then only clears its keys.
				bool validLocal = false;
				if (!TrackedControls[i].CheckRequiredMet(ref numRequired, ref alertTitle, ref alertText, ref requireList, ref captureList))
				{
					if (raiseAlerts)
					{
						valid = false;
						DisplayAlert(!string.IsNullOrEmpty(alertTitle) ? alertTitle : "Invalid",
						!string.IsNullOrEmpty(alertText) ? alertText : tagUsed + " is required", "OK");
						return false;
					}
				}
				else
				{
					validLocal = true;
				}

				if ((!string.IsNullOrEmpty(tagUsed)))
				{
					// Clearing first means a control that fails or captures nothing leaves an
					// empty value, never one left over from an earlier run.
					SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed] = "";
				}

				if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicTextEntry)
				{
					// Each branch casts to the concrete control class for its type; a control
					// whose class does not match its ControlType throws InvalidCastException.
					UIDSTaggedControl_LabelAndEdit textcontrol = (UIDSTaggedControl_LabelAndEdit)TrackedControls[i];

					if (validLocal)
					{
						// On success CheckRequiredMet must have put at least one entry in
						// captureList, or this index throws.
						string txt = captureList[0];
						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed] = txt ?? "";
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicCheckMark)
				{
					UIDSTaggedControl_LabelAndCheckBox checkcontrol = (UIDSTaggedControl_LabelAndCheckBox)TrackedControls[i];
					if (validLocal)
					{
						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed] = captureList[0];
						}
					};
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicPhoto || TrackedControls[i].control.ControlType == ScreenControlType.DynamicMultiPhoto)
				{
					UIDSTaggedControl_Signature signaturecontrol = (UIDSTaggedControl_Signature)TrackedControls[i];

					// Photo and multi-photo controls are signature pads. Both the point and image
					// keys are emptied, and are only refilled when the pad is not blank.
					SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed + "_POINTS"] = "";
					SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed] = "";
					if (validLocal)
					{
						if ((valid) && (!string.IsNullOrEmpty(tagUsed)) && (!signaturecontrol.signaturePadView.IsBlank))
						{
							Point newPoint = new Point(-1, -1);
							Point lastPoint = new Point(-1, -1);
							int scaleX = 0;
							int scaleY = 0;
							// Find Max X and Y Size
							double maxX = 0;
							double maxY = 0;
							foreach (var signatureSketch in signaturecontrol.signaturePadView.Points)
							{
								if (!signatureSketch.IsEmpty)
								{
									if (signatureSketch.X > maxX) maxX = signatureSketch.X;
									if (signatureSketch.Y > maxY) maxY = signatureSketch.Y;
								}
							}

							// Find Scale
							int scaleInc = 1;
							bool found = false;
							int maxZpartSize = 256;
							while (!found)
							{
								scaleX = Convert.ToInt32(Math.Floor(Convert.ToDecimal(signaturecontrol.signaturePadView.Width) / scaleInc));
								scaleY = Convert.ToInt32(Math.Floor(Convert.ToDecimal(signaturecontrol.signaturePadView.Height) / scaleInc));
								int scaleX1 = Convert.ToInt32(Math.Floor(maxX / scaleInc));
								int scaleY1 = Convert.ToInt32(Math.Floor(maxY / scaleInc));
								if (scaleX1 > scaleX) scaleX = scaleX1;
								if (scaleY1 > scaleY) scaleY = scaleY1;
								if ((scaleX <= maxZpartSize) && (scaleY <= maxZpartSize))
								{
									found = true;
									break;
								}
								scaleInc++;
							}

							// Convert Points
							string sigPoints = scaleX + "," + scaleY + "|";
							foreach (var signatureSketch in signaturecontrol.signaturePadView.Points)
							{
								if (signatureSketch.IsEmpty)
								{
									sigPoints += "-1,-1;";
									lastPoint.X = -1;
									lastPoint.Y = -1;
								}
								else
								{
									newPoint.X = Convert.ToInt32(Math.Floor(signatureSketch.X / scaleInc));
									newPoint.Y = Convert.ToInt32(Math.Floor(signatureSketch.Y / scaleInc));
									if ((newPoint.X != lastPoint.X) || (newPoint.Y != lastPoint.Y))
									{
										lastPoint.X = newPoint.X;
										lastPoint.Y = newPoint.Y;
										sigPoints += newPoint.X + "," + newPoint.Y + ";";
									}
								}
							}

							// Convert Image
							string sig = "";
							if (signaturecontrol.control.UseImage)
							{
								SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed + "_POINTS"] = sigPoints;
								// The lambda discards the Task from CopySignatureAsync, so Wait
								// covers only its synchronous part. When no exception occurs, that
								// part includes the cache write; after an exception the write
								// happens once the awaited alert completes.
								Task.Run(() => { CopySignatureAsync(signaturecontrol, tagUsed); }).Wait();
							}
							else
							{
								// Without UseImage, sig is empty, so the image key is set to empty
								// and only the points are kept.
								GC.Collect();

								SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed + "_POINTS"] = sigPoints;
								SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed] = sig;
							}
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicPickList)
				{
					UIDSTaggedControl_LabelsAndPickList pickcontrol = (UIDSTaggedControl_LabelsAndPickList)TrackedControls[i];
					// The three keys come from the parallel arrays codes, listTexts and fullTexts
					// at SelectedIndex. Each lookup checks for null and bounds, so no selection
					// (-1) or a shorter array yields ""; for example, index 2 with only two codes
					// leaves CODE empty while TEXT is filled.
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "CODE")] = "";
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "LIST")] = "";
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "TEXT")] = "";
					if (validLocal)
					{
						int selected = pickcontrol.spinner.SelectedIndex;
						if (selected != -1)
						{
							string txt = pickcontrol.fullTexts[selected];
						}

						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "CODE")] = (pickcontrol.codes != null && selected < pickcontrol.codes.Length && selected >= 0 ? pickcontrol.codes[selected] : "");
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "LIST")] = (pickcontrol.listTexts != null && selected < pickcontrol.listTexts.Length && selected >= 0 ? pickcontrol.listTexts[selected] : "");
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "TEXT")] = (pickcontrol.fullTexts != null && selected < pickcontrol.fullTexts.Length && selected >= 0 ? pickcontrol.fullTexts[selected] : "");
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicTimePicker)
				{
					UIDSTaggedControl_TimePicker timecontrol = (UIDSTaggedControl_TimePicker)TrackedControls[i];

					if (validLocal)
					{
						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							int hour = Convert.ToInt32(timecontrol.timePicker.Time.Hours);
							int minute = Convert.ToInt32(timecontrol.timePicker.Time.Minutes);
							// Produces "HH:mm" with zero padding, so a time of 9:05 is stored as
							// "09:05".
							string hourminute = Convert.ToString(hour).PadLeft(2, '0').Substring(0, 2) + ":" +
								Convert.ToString(minute).PadLeft(2, '0').Substring(0, 2);

							SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed] = hourminute;
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicLabelAndCheckBoxAndEdit)
				{
					UIDSTaggedControl_LabelCheckBoxEdit checkboxcontrol = (UIDSTaggedControl_LabelCheckBoxEdit)TrackedControls[i];

					// CHECKED is "true" or "false" depending on whether the checked image is
					// visible, and the tag's value holds the captured text only when it is
					// checked. These keys are written whether or not the tag is empty.
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "CHECKED")] = "";

					if (validLocal)
					{
						string txt = captureList[0];
						SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "CHECKED")] = (checkboxcontrol.image_checked.IsVisible) ? "true" : "false";
						SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}", tagUsed)] = (checkboxcontrol.image_checked.IsVisible) ? txt : "";
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicLabelAndCheckBoxAndEdit2)
				{
					// Uses the same capture as the previous checkbox branch, applied to the second
					// variant of the control class.
					UIDSTaggedControl_LabelCheckBoxEdit2 checkboxcontrol = (UIDSTaggedControl_LabelCheckBoxEdit2)TrackedControls[i];

					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "CHECKED")] = "";

					if (validLocal)
					{
						string txt = captureList[0];
						SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "CHECKED")] = (checkboxcontrol.image_checked.IsVisible) ? "true" : "false";
						SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}", tagUsed)] = (checkboxcontrol.image_checked.IsVisible) ? txt : "";
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicAutoComplete)
				{
					UIDSTaggedControl_LabelsAndAutoComplete autocontrol = (UIDSTaggedControl_LabelsAndAutoComplete)TrackedControls[i];

					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "CODE")] = "";
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "LIST")] = "";
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "TEXT")] = "";
					if (validLocal)
					{
						int selected = -1;
						// Matching is exact on the whole text but ignores case, against fullTexts;
						// typing "main st" matches an entry "MAIN ST", and its index then selects
						// codes and listTexts.
						string txtfind = autocontrol.auto.Text.ToUpper();
						if (!string.IsNullOrEmpty(txtfind))
						{
							selected = Array.FindIndex<string>(autocontrol.fullTexts, s => s.ToUpper() == txtfind);
						}
						if (selected != -1)
						{
							txtfind = autocontrol.fullTexts[selected];
						}
						// A required autocomplete with no exact match fails here even though
						// CheckRequiredMet passed. A non-required one with no match leaves all
						// three keys empty.
						if ((autocontrol.control.Required.GetValueOrDefault(false)) && (selected == -1))
						{
							if (raiseAlerts)
							{
								valid = false;
								DisplayAlert(!string.IsNullOrEmpty(autocontrol.control.AlertTitle) ? autocontrol.control.AlertTitle : "Invalid",
								!string.IsNullOrEmpty(autocontrol.control.AlertText) ? autocontrol.control.AlertText : tagUsed + " is required",
								"OK");
								return false;
							}
						}
						else
						{
							if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
							{
								SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "CODE")] = (autocontrol.codes != null && selected < autocontrol.codes.Length && selected >= 0 ? autocontrol.codes[selected] : "");
								SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "LIST")] = (autocontrol.listTexts != null && selected < autocontrol.listTexts.Length && selected >= 0 ? autocontrol.listTexts[selected] : "");
								SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "TEXT")] = (autocontrol.fullTexts != null && selected < autocontrol.fullTexts.Length && selected >= 0 ? autocontrol.fullTexts[selected] : "");
							}
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicBarcode ||
					TrackedControls[i].control.ControlType == ScreenControlType.DynamicBarcodeButton ||
					TrackedControls[i].control.ControlType == ScreenControlType.DynamicBarcodeButtonMulti)
				{
					UIDSTaggedControl_BarcodeList barcodecontrol = (UIDSTaggedControl_BarcodeList)TrackedControls[i];

					// Each barcode control publishes four forms of its value, named by the key
					// suffix that is passed to GetValue.
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "XMLATTRIBUTES")] = "";
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "XMLELEMENTS")] = "";
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "SIMPLE")] = "";
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "JSON")] = "";
					if (validLocal)
					{
						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "XMLATTRIBUTES")] = barcodecontrol.GetValue("XMLATTRIBUTES"); ;
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "XMLELEMENTS")] = barcodecontrol.GetValue("XMLELEMENTS"); ;
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "SIMPLE")] = barcodecontrol.GetValue("SIMPLE"); ;
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "JSON")] = barcodecontrol.GetValue("JSON"); ;
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicPhotoGroup)
				{
					UIDSTaggedControl_PhotoGroup photogroupcontrol = (UIDSTaggedControl_PhotoGroup)TrackedControls[i];

					// A photo group publishes only its count, taken from GetValue("COUNT").
					SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "COUNT")] = "";

					if (validLocal)
					{
						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "COUNT")] = photogroupcontrol.GetValue("COUNT");
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicEditable)
				{
					if (validLocal)
					{
						UIDSTaggedControl_Memo memocontrol = (UIDSTaggedControl_Memo)TrackedControls[i];

						string txt = captureList[0];

						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed] = txt ?? "";
						}

						// When the first editable has UpdateSource set, the captured text is also
						// written back into thing at PathItem. Path-URL sources keep the
						// editable's own SourceType, while every other source type is forced to
						// DataSourceType.Local. This write-back does not depend on the tag.
						if (memocontrol.control.Editables[0].UpdateSource)
						{
							if (memocontrol.control.MultipleSourceType == PathAndIsLocalDataSourceType.PathURL)
							{
								StatusStackHelper.SetSimpleValue(thing, memocontrol.PathItem, memocontrol.control.Editables[0].SourceType, memocontrol.control.Editables[0].Value, captureList[0]);
							}
							else
							{
								StatusStackHelper.SetSimpleValue(thing, memocontrol.PathItem, DataSourceType.Local, memocontrol.control.Editables[0].Value, captureList[0]);
							}
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicTextEditable)
				{
					if (validLocal)
					{
						// Uses the same capture and write-back as the memo branch, applied to the
						// labelled edit class.
						UIDSTaggedControl_LabelsAndEdit textedit = (UIDSTaggedControl_LabelsAndEdit)TrackedControls[i];

						string txt = captureList[0];

						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed] = txt ?? "";
						}

						if (textedit.control.Editables[0].UpdateSource)
						{
							if (textedit.control.MultipleSourceType == PathAndIsLocalDataSourceType.PathURL)
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, textedit.control.Editables[0].SourceType, textedit.control.Editables[0].Value, captureList[0]);
							}
							else
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, DataSourceType.Local, textedit.control.Editables[0].Value, captureList[0]);
							}
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicLabelRightEditable)
				{
					if (validLocal)
					{
						// Uses the same capture and write-back as the memo branch, applied to the
						// right-aligned edit class.
						UIDSTaggedControl_LabelsAndRightEdit textedit = (UIDSTaggedControl_LabelsAndRightEdit)TrackedControls[i];

						string txt = captureList[0];

						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed + ""] = txt ?? "";
						}

						if (textedit.control.Editables[0].UpdateSource)
						{
							if (textedit.control.MultipleSourceType == PathAndIsLocalDataSourceType.PathURL)
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, textedit.control.Editables[0].SourceType, textedit.control.Editables[0].Value, captureList[0]);
							}
							else
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, DataSourceType.Local, textedit.control.Editables[0].Value, captureList[0]);
							}
						}
					}
				}
				else if (TrackedControls[i].control.ControlType == ScreenControlType.DynamicLabelLeftRightEditSwitch)
				{
					if (validLocal)
					{
						UIDSTaggedControl_LabelsRightEditSwitchEdit textedit = (UIDSTaggedControl_LabelsRightEditSwitchEdit)TrackedControls[i];

						// Needs at least three captured entries and three Editables: the first
						// entry, the switch state, and the second entry, in that order.
						string txt0 = captureList[0];
						string txt1 = captureList[1];
						string txt2 = captureList[2];

						if ((valid) && (!string.IsNullOrEmpty(tagUsed)))
						{
							// The bare tag key and ENTRY1 both hold the first entry. SWITCHED is
							// stored as captured, without the null fallback the entries get.
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}", tagUsed)] = txt0 ?? "";
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}",tagUsed, "ENTRY1")] = txt0 ?? "";
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "SWITCHED")] = txt1;
							SingletonSharedData.Instance.globalVariableCache[string.Format("UI_{0}_{1}", tagUsed, "ENTRY2")] = txt2 ?? "";
						}

						// Each of the three editables writes its own captured value back
						// independently, following the same Path-URL or Local rule as the
						// single-edit branches.
						if (textedit.control.Editables[0].UpdateSource)
						{
							if (textedit.control.MultipleSourceType == PathAndIsLocalDataSourceType.PathURL)
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, textedit.control.Editables[0].SourceType, textedit.control.Editables[0].Value, txt0);
							}
							else
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, DataSourceType.Local, textedit.control.Editables[0].Value, txt0);
							}
						}

						if (textedit.control.Editables[1].UpdateSource)
						{
							if (textedit.control.MultipleSourceType == PathAndIsLocalDataSourceType.PathURL)
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, textedit.control.Editables[1].SourceType, textedit.control.Editables[1].Value, txt1);
							}
							else
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, DataSourceType.Local, textedit.control.Editables[1].Value, txt1);
							}
						}

						if (textedit.control.Editables[2].UpdateSource)
						{
							if (textedit.control.MultipleSourceType == PathAndIsLocalDataSourceType.PathURL)
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, textedit.control.Editables[2].SourceType, textedit.control.Editables[2].Value, txt2);
							}
							else
							{
								StatusStackHelper.SetSimpleValue(thing, textedit.PathItem, DataSourceType.Local, textedit.control.Editables[2].Value, txt2);
							}
						}
					}
				}
			}

			return valid;
		}

		/// <summary>
		/// Exports the pad with its own stroke and background colours, so the PNG matches what is
		/// on screen. It blocks on the continuation until the base64 string is built. Any
		/// exception, including the AggregateException thrown by Wait, shows its message and leaves
		/// sig empty. The cache key is written in both cases, so a failed export ends up stored as
		/// an empty value.
		/// </summary>
		private async Task CopySignatureAsync(UIDSTaggedControl_Signature signaturecontrol, string tagUsed)
		{
			string sig = "";
			try
			{
				var ims = new ImageConstructionSettings
				{
					StrokeColor = signaturecontrol.signaturePadView.StrokeColor,
					BackgroundColor = signaturecontrol.signaturePadView.BackgroundColor
				};
				signaturecontrol.signaturePadView.GetImageStreamAsync(SignatureImageFormat.Png, ims).ContinueWith((t) =>
				{
					var result = t.Result;
					using (MemoryStream ms = new MemoryStream())
					{
						result.CopyTo(ms);
						sig = Convert.ToBase64String(ms.ToArray());
					}
				}).Wait();
			}
			catch (Exception ex)
			{
				await DisplayAlert("", ex.Message, "OK");
			}

			GC.Collect();

			SingletonSharedData.Instance.globalVariableCache["UI_" + tagUsed] = sig;
		}

		private void textview_dyn_labelcheckboxedit_Click(object sender, EventArgs e)
		{
			// CanClick decides from NextMinorClickTime whether this click is handled. The time is
			// pushed 100 ms ahead both before and after the toggle, so the next minor click can
			// only be handled 100 ms after this one finishes.
			if (!CanClick(ref NextMinorClickTime)) return;
			NextMinorClickTime = DateTime.Now.AddMilliseconds(100);

			string tag_ = ((View)sender).StyleId;
			if (!string.IsNullOrEmpty(tag_))
			{
				// The StyleId of the sender is matched against control tags, and only the first
				// match is used. A missing match stays null through the cast, but a match of
				// another control class throws.
				var control = (UIDSTaggedControl_LabelCheckBoxEdit)TrackedControls.Where(t => t.Tag == tag_).FirstOrDefault();
				if (control != null)
				{
					control.ToggleChecked();
				}
			}
			NextMinorClickTime = DateTime.Now.AddMilliseconds(100);
		}
	}
}
