/*
 * Login page logic for ID capture, logout and shutdown, comms and GPS status icons, the upgrade
 * check, and moving to other screens. ID entries and pickers write uppercased candidates, except
 * while SettingIDValues is set. SilentlyCheckForUpgrade checks the connection, then
 * StartTryUpgradeCheck disables the page and starts UpgradeCheckHTTPGet_Async on a pool thread.
 * That call ends in one of three handlers, which re-enable the page; on success the download URL
 * is kept in the upgrade button's StyleId for ButtonUpgrade_Clicked to open. Pushed pages report
 * back through ReceivedJM5Closed, which pops them and acts on the process they came from; closing
 * the menu performs the logout.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using dotMorten.Xamarin.Forms;

using Autofac;

using CalvoVia.IoC;
using CalvoVia.Shared;

using Newtonsoft.Json;

namespace CalvoVia.Views
{
    public partial class LoginPage : JMBasePage
    {
        #region "Event Handlers (and support methods)"

        #region "IDx completed", "text changed", "selected index changed"
        /// <summary>
        /// StyleId "1", "2" or "3" says which ID entry fired, and any other value matches no
        /// branch. The entry's text is stored uppercased and trimmed as that ID's candidate. When
        /// the entry's return key is Next, focus moves to the first visible control after it.
        /// </summary>
        private void IDxEntry_Completed(object sender, EventArgs e)
        {
            // Nothing is captured while SettingIDValues is true, so values written to the controls
            // under that flag do not overwrite the candidates.
            if (SettingIDValues)
                return;

            string tmp = ((Entry)sender).StyleId;
            if (tmp == "1")
            {
                // check for enter and if set move to ID2 entry
                ID1Candidate = ((Entry)sender).Text.ToUpper().Trim();
                // Focus moves only for a Next return key. Example: if ID2Entry is hidden and
                // ID2PickList is visible, the picker gets focus; if none of the four controls is
                // visible, focus stays where it is.
                if (((Entry)sender).ReturnType == ReturnType.Next)
                {
                    if (ID2Entry.IsVisible)
                        ID2Entry.Focus();
                    else
                        if (ID2PickList.IsVisible)
                            ID2PickList.Focus();
                        else
                            if (ID3Entry.IsVisible)
                                ID3Entry.Focus();
                            else
                                if (ID3PickList.IsVisible)
                                    ID3PickList.Focus();
                }
            }
            if (tmp == "2")
            {
                // check for enter and if set move to ID3 entry
                ID2Candidate = ((Entry)sender).Text.ToUpper().Trim();
                // For entry 2 only the ID3 controls are tried; entry 3 sets its candidate and
                // moves focus nowhere.
                if (((Entry)sender).ReturnType == ReturnType.Next)
                {
                    if (ID3Entry.IsVisible)
                        ID3Entry.Focus();
                    else
                        if (ID3PickList.IsVisible)
                            ID3PickList.Focus();
                }
            }
            if (tmp == "3")
            {
                ID3Candidate = ((Entry)sender).Text.ToUpper().Trim(); ;
            }
        }

        /// <summary>
        /// Keeps each candidate in step with every keystroke, so the value is current even if
        /// Completed never fires. Example: typing " ab1 " leaves "AB1".
        /// </summary>
        private void IDxEntry_TextChanged(object sender, EventArgs e)
        {
            if (SettingIDValues)
                return;

            string tmp = ((Entry)sender).StyleId;
            if (tmp == "1")
            {
                // Upper, Trimmed
                ID1Candidate = ((Entry)sender).Text.ToUpper().Trim();
            }
            if (tmp == "2")
            {
                // Upper, Trimmed
                ID2Candidate = ((Entry)sender).Text.ToUpper().Trim();
            }
            if (tmp == "3")
            {
                // Upper, Trimmed
                ID3Candidate = ((Entry)sender).Text.ToUpper().Trim();
            }

        }

        /// <summary>
        /// Clears the login state in shared data, saves the configuration, tells the location
        /// service and refreshes the page.
        /// </summary>
        private void buttonLogout_Click(object sender, EventArgs e)
        {
            // Ignored while a screen transition is under way; the Launch methods set this flag
            // before pushing a page.
            if (PreventTimerAndScreenTransitionButtonClicks)
                return;

            // One-second click throttle. A stamp more than 30 seconds ahead is pulled back to now,
            // so a far-future value cannot block the button for long. Example: an accepted click
            // at t=0 sets the stamp to t=1, and a second click at t=0.5 returns here.
            if (DateTime.Now.AddSeconds(30) < NextButtonClickTime)
                NextButtonClickTime = DateTime.Now;
            if (DateTime.Now < NextButtonClickTime)
                return;
            NextButtonClickTime = DateTime.Now.AddSeconds(1);

            SingletonSharedData.Instance.Locked_Set(SDBool.LoggedIn, false);
            SingletonSharedData.Instance.Locked_Set(SDString.ID1, "");
            SingletonSharedData.Instance.Locked_Set(SDString.LoginName, "");
            // The configuration is saved while holding lockConfig, so it does not interleave with
            // other code that takes the same lock.
            lock (SingletonSharedData.Instance.lockConfig)
            {
                DAL.SaveConfig(SingletonSharedData.Instance.JM5Configuration);
            }

            // The service is told of the change only when it is bound; otherwise only local state
            // changes.
            if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
            {
                DependencyService.Get<IDS_ServicesControl>().ConfigChanged(true);
            }

            RedisplayUIControls();

            // The stamp is renewed after the work, so the one-second window counts from when the
            // logout finished.
            NextButtonClickTime = DateTime.Now.AddSeconds(1);
        }

        /// <summary>
        /// Builds the dialog title under lockVersions. It uses ExitLabel, or "Shutdown PelriNo"
        /// when that is empty, but only when ShowExitButton is set. With null settings or the flag
        /// off, the title stays an empty string.
        /// </summary>
        private void buttonShutdown_Click(object sender, EventArgs e)
        {
            string exitLabel = "";
            lock (SingletonSharedData.Instance.lockVersions)
            {
                if (SingletonSharedData.Instance.WorkflowSettings != null)
                {
                    if (SingletonSharedData.Instance.WorkflowSettings.ShowExitButton)
                    {
                        exitLabel = SingletonSharedData.Instance.WorkflowSettings.ExitLabel;
                        if (string.IsNullOrEmpty(exitLabel))
                            exitLabel = "Shutdown PelriNo";
                    }
                }
            }

            // The confirm dialog must be awaited on the main thread. On Yes it logs, requests an
            // upload, pauses one second, then stops the services and shuts down in that order.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (await DisplayAlert(exitLabel, "Shutdown PelriNo Comms/GPS and exit?", "Yes", "No"))
                {
                    DAL.LogInformation("Shutdown", "User shutdown pelrino via button");

                    DependencyService.Get<IDS_ServicesControl>().UploadNowRequested();
                    System.Threading.Thread.Sleep(1000);
                    DependencyService.Get<IDS_ServicesControl>().StopServices();
                    DependencyService.Get<IDS_ServicesControl>().Shutdown();
                }
            });
        }

        /// <summary>
        /// Maps the picker's selected index into the matching spin-code list to get that ID's
        /// candidate. A hidden picker leaves its candidate unchanged.
        /// </summary>
        private void IDxPickList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (SettingIDValues)
                return;

            string tmp = ((Picker)sender).StyleId;
            if (tmp == "1")
            {
                if (ID1PickList.IsVisible)
                {
                    // With a placeholder at the top, index 0 and -1 both mean not set; without
                    // one, only -1 does. The index is used directly on ID1SpinCodes, so that list
                    // must line up with the picker items, placeholder slot included. Example: with
                    // a placeholder, index 2 gives ID1SpinCodes[2].
                    if (id1PickListHasFakeTopValue)
                    {
                        if (ID1PickList.SelectedIndex <= 0)
                        {
                            // NOT SET
                            ID1Candidate = "";
                        }
                        else
                        {
                            ID1Candidate = ID1SpinCodes[ID1PickList.SelectedIndex];
                        }
                    }
                    else
                    {
                        if (ID1PickList.SelectedIndex == -1)
                        {
                            // NOT SET
                            ID1Candidate = "";
                        }
                        else
                        {
                            ID1Candidate = ID1SpinCodes[ID1PickList.SelectedIndex];
                        }
                    }
                }
            }

            if (tmp == "2")
            {
                if (ID2PickList.IsVisible)
                {
                    // Same rules as picker 1, applied to ID2PickList and ID2SpinCodes.
                    if (id2PickListHasFakeTopValue)
                    {
                        if (ID2PickList.SelectedIndex <= 0)
                        {
                            // NOT SET
                            ID2Candidate = "";
                        }
                        else
                        {
                            ID2Candidate = ID2SpinCodes[ID2PickList.SelectedIndex];
                        }
                    }
                    else
                    {
                        if (ID2PickList.SelectedIndex == -1)
                        {
                            // NOT SET
                            ID2Candidate = "";
                        }
                        else
                        {
                            ID2Candidate = ID2SpinCodes[ID2PickList.SelectedIndex];
                        }
                    }
                }
            }

            if (tmp == "3")
            {
                if (ID3PickList.IsVisible)
                {
                    // Same rules again, for ID3PickList and ID3SpinCodes.
                    if (id3PickListHasFakeTopValue)
                    {
                        if (ID3PickList.SelectedIndex <= 0)
                        {
                            // NOT SET
                            ID3Candidate = "";
                        }
                        else
                        {
                            ID3Candidate = ID3SpinCodes[ID3PickList.SelectedIndex];
                        }
                    }
                    else
                    {
                        if (ID3PickList.SelectedIndex == -1)
                        {
                            // NOT SET
                            ID3Candidate = "";
                        }
                        else
                        {
                            ID3Candidate = ID3SpinCodes[ID3PickList.SelectedIndex];
                        }
                    }
                }
            }
        }
        #endregion

        #region "Image (Comms and GPS) Updates"
        /// <summary>
        /// Each status has a Yes image and a No image, and one of each pair is made visible.
        /// StyleId carries the text that a tap on the image shows.
        /// </summary>
        private void ShowCommsGPSIcons()
        {
            IJM5Service jm5Service = ContainerConfig.Container.Resolve<IJM5Service>();

            string info = "";
            // Without a configuration both No icons show "No configuration", and no connection or
            // location check is made.
            if (!SingletonSharedData.Instance.Locked_HasConfig())
            {
                info = "No configuration";
                imageCommsNo.StyleId = info;
                imageCommsNo.IsVisible = true;
                imageCommsYes.StyleId = info;
                imageCommsYes.IsVisible = false;

                imageGPSNo.StyleId = info;
                imageGPSNo.IsVisible = true;
                imageGPSYes.StyleId = info;
                imageGPSYes.IsVisible = false;

                return;
            }

            string jsonVersion = "";
            // IsConnected checks the configured API base URI. The version text it returns goes on
            // the Yes icon, or is added to the No message.
            if (jm5Service.IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out jsonVersion))
            {
                imageCommsNo.StyleId = "";
                imageCommsYes.IsVisible = true;
                imageCommsYes.StyleId = jsonVersion;
                imageCommsNo.IsVisible = false;
            }
            else
            {
                info = "No connection. " + jsonVersion;
                imageCommsNo.StyleId = info;
                imageCommsNo.IsVisible = true;
                imageCommsNo.StyleId = info;
                imageCommsYes.IsVisible = false;
            }

            // A location update is forced before the age check, so the icon can reflect a fresh
            // fix.
            SingletonSharedData.Instance.Locked_ForceLocationUpdate();

            // 300 seconds is the five minutes named in the message below.
            if (SingletonSharedData.Instance.Locked_LocationIsRecent(300))
            {
                imageGPSNo.StyleId = "";
                imageGPSYes.IsVisible = true;
                imageGPSYes.StyleId = "";

                imageGPSNo.IsVisible = false;
            }
            else
            {
                info = "GPS is older than 5 minutes";
                imageGPSNo.StyleId = info;
                imageGPSNo.IsVisible = true;
                imageGPSYes.StyleId = info;
                imageGPSYes.IsVisible = false;
            }
        }

        /// <summary>
        /// Shows the tapped image's StyleId text as a short alert, if there is any, then recomputes
        /// both icons on the main thread. The alert therefore describes the state from before this
        /// refresh.
        /// </summary>
        protected void OnCommsImageButtonPressed(object sender, EventArgs e)
        {
            string info = ((Image)sender).StyleId;
            if (!string.IsNullOrEmpty(info))
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(info);

            Device.BeginInvokeOnMainThread(
                () =>
                {
                    ShowCommsGPSIcons();
                });
        }

        /// <summary>
        /// Same behaviour as the comms icon; the tap handlers share ShowCommsGPSIcons.
        /// </summary>
        protected void OnGPSImageButtonPressed(object sender, EventArgs e)
        {
            string info = ((Image)sender).StyleId;
            if (!string.IsNullOrEmpty(info))
                DependencyService.Get<IDS_SYREVIA>().ShortAlert(info);

            Device.BeginInvokeOnMainThread(
                () =>
                {
                    ShowCommsGPSIcons();
                });
        }

        #endregion
        #region "Logout, Upgrade, Others"
        /// <summary>
        /// Opens the download URL that OnUpgradeCheckSuccess stored in this button's StyleId, using
        /// the same one-second throttle as logout. An empty StyleId does nothing. A malformed URL
        /// throws from the Uri constructor and is logged.
        /// </summary>
        private void ButtonUpgrade_Clicked(object sender, EventArgs e)
        {
            if (DateTime.Now.AddSeconds(30) < NextButtonClickTime)
                NextButtonClickTime = DateTime.Now;
            if (DateTime.Now < NextButtonClickTime)
                return;
            NextButtonClickTime = DateTime.Now.AddSeconds(1);

            string url = ((Button)sender).StyleId;
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    Launcher.OpenAsync(new Uri(url));
                }
                catch (Exception ex)
                {
                    DAL.LogException("LoginPage:UpgradeButton_Clicked()", ex);
                }
            }

            NextButtonClickTime = DateTime.Now.AddSeconds(1);
        }
        #endregion

        #endregion

        #region "Upgrade Support, slightly unpredictable"

        #region "Silently Check For Upgrade at Just Before start of Login Page"
        /// <summary>
        /// Call this Silent Upgrade Check
        /// Will retrieve any upgrade url and place it onto the upgrade button
        /// </summary>
        public async void SilentlyCheckForUpgrade()
        {
            // Without a configuration there is no server to ask, so the method returns with no UI
            // change.
            if (!SingletonSharedData.Instance.Locked_HasConfig())
                return;

            IJM5Service jm5Service = ContainerConfig.Container.Resolve<IJM5Service>();

            // Don't Do any database activity in here, we need to return before database is setup properly
            string configUrl = "", endportion = "";

            // HasConfig is checked again inside lockConfig; if the configuration is gone, both
            // strings stay empty. The path has the form
            // v2/syrevia/UpgradeCheck/{UniqueID}?version={app version
            // name}&platform={PlatformDeviceType member name}. Each part is URL-encoded.
            lock (SingletonSharedData.Instance.lockConfig)
            {
                if (SingletonSharedData.Instance.Locked_HasConfig())
                {
                    configUrl = SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri);
                    endportion = string.Format("v2/syrevia/UpgradeCheck/{0}?version={1}&platform={2}",
                       System.Net.WebUtility.UrlEncode(ContainerConfig.UniqueID),
                       System.Net.WebUtility.UrlEncode(jm5Service.GetAppVersionName()),
                       System.Net.WebUtility.UrlEncode(Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType)));
                }
            }

            string jsonVersion = "";
            // If the server is reachable the visible check starts; otherwise NextConfigCheckTime
            // is pushed one minute ahead under lockConfig.
            if (jm5Service.IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out jsonVersion))
            {
                StartTryUpgradeCheck(configUrl, endportion);
            }
            else
            {
                // Suspend it for 1 minute
                lock (SingletonSharedData.Instance.lockConfig)
                {
                    SingletonSharedData.Instance.NextConfigCheckTime = System.DateTime.Now.AddMinutes(1);
                }
            }
        }
        #endregion

        #region "Selected methods for Upgrade"
        /// <summary>
        /// Runs on the main thread. It stops the Lottie animation, logging any error under
        /// dbgTitle, and hides stackAnimation even when stopping failed.
        /// </summary>
        private void StopAllAnimations(string dbgTitle)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (animationView != null)
                        animationView.StopAnimation();
                }
                catch (Exception ex)
                {
                    DAL.LogException(dbgTitle, ex);
                }
                stackAnimation.IsVisible = false;
            });
        }

        /// <summary>
        /// Puts the page into a busy state on the main thread: upgrade controls are hidden, the old
        /// URL is cleared, the animation is shown and stackMain is disabled. The page stays this
        /// way until one of the three outcome handlers runs.
        /// </summary>
        private void StartTryUpgradeCheck(string configUrl, string endportion)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                stackShutdownOrUpgrade.IsVisible = false;
                buttonUpgrade.IsVisible = false;
                buttonUpgrade.StyleId = "";

                stackAnimation.IsVisible = true;
                stackMain.IsEnabled = false;
                profileButtonsContainer.IsVisible = false;
                try
                {
                    if (animationView != null)
                    {
                        animationView.RepeatMode = Lottie.Forms.RepeatMode.Infinite;
                        animationView.PlayAnimation();
                    }
                }
                catch (Exception ex)
                {
                    DAL.LogException("LoginPage:StartTryUpgradeCheck", ex);
                }

                // This is not awaited. UpgradeCheckHTTPGet_Async is async void, so the lambda
                // returns at once while the request runs on a pool thread.
                UpgradeCheckHTTPGet_Async(configUrl, endportion);
            });
        }

        /// <summary>
        /// Success handler: it restores the page and publishes the download URL on buttonUpgrade.
        /// The URL is read back by ButtonUpgrade_Clicked.
        /// </summary>
        private void OnUpgradeCheckSuccess(string resultingDLURL)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                StopAllAnimations("LoginPage:OnUpgradeCheckSuccess");
                lblBottomStatus.Text = "";
                stackMain.IsEnabled = true;

                // Don't display profiles if none configured
                if (SingletonSharedData.Instance.WorkflowSettings == null || SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileSettings.Count == 0)
                {
                    profileButtonsContainer.IsVisible = false;
                }
                else
                {
                    profileButtonsContainer.IsVisible = true;
                }

                buttonUpgrade.StyleId = resultingDLURL;
                buttonUpgrade.IsVisible = true;
                stackShutdownOrUpgrade.IsVisible = true;
            });
        }

        /// <summary>
        /// Failure handler: it restores the page the same way, keeps the upgrade button hidden with
        /// no URL, and shows the message as a long alert.
        /// </summary>
        private void OnUpgradeCheckFailure(string s)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                StopAllAnimations("LoginPage:OnUpgradeCheckFailure");
                lblBottomStatus.Text = "";
                stackMain.IsEnabled = true;

                // Don't display profiles if none configured
                if (SingletonSharedData.Instance.WorkflowSettings == null || SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileSettings.Count == 0)
                {
                    profileButtonsContainer.IsVisible = false;
                }
                else
                {
                    profileButtonsContainer.IsVisible = true;
                }

                buttonUpgrade.StyleId = "";
                buttonUpgrade.IsVisible = false;
                // The shutdown/upgrade row stays visible only if the shutdown button itself is
                // visible.
                stackShutdownOrUpgrade.IsVisible = buttonShutdown.IsVisible;

                DependencyService.Get<IDS_SYREVIA>().LongAlert(s);
            });
        }

        /// <summary>
        /// Used for a timeout or HTTP 304. It restores the page like the failure handler but shows
        /// no alert.
        /// </summary>
        private void OnUpgradeCheckSilentlyEnd()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                StopAllAnimations("LoginPage:OnUpgradeCheckSilentlyEnd");
                lblBottomStatus.Text = "";
                stackMain.IsEnabled = true;

                // Don't display profiles if none configured
                if (SingletonSharedData.Instance.WorkflowSettings == null || SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileSettings.Count == 0)
                {
                    profileButtonsContainer.IsVisible = false;
                }
                else
                {
                    profileButtonsContainer.IsVisible = true;
                }

                buttonUpgrade.IsVisible = false;
                buttonUpgrade.StyleId = "";
                stackShutdownOrUpgrade.IsVisible = buttonShutdown.IsVisible;
            });
        }

        /// <summary>
        /// This is called from the pool thread, so the label update is sent to the main thread.
        /// </summary>
        private void ShowProgress(string s)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lblBottomStatus.Text = s;
                lblBottomStatus.IsVisible = true;
            });
        }

        /// <summary>
        /// Runs the request on a pool thread and ends in exactly one outcome handler. Exceptions
        /// are caught and turned into a failure alert.
        /// </summary>
        private async void UpgradeCheckHTTPGet_Async(string configUrl, string endportion)
        {
            await Task.Run(() =>
            {
                try
                {
                    if (!(configUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                          configUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new ApplicationException("That is not a valid URL");
                    }

                    ShowProgress("Checking for Upgrade...");

                    // Blocks this pool thread until the stored credentials are loaded.
                    SecurityCredInfo jm5Security = SecurityCredInfo.LoadAuthInfo_Async().Result;

                    // Credentials are passed by ref, so the call can refresh them. When ReAuthed
                    // comes back set, the new credentials are saved and the flag is cleared.
                    CommsResult jsonResult = JM5Comms.JM5Get(configUrl, endportion, logTag, ref jm5Security, true, 10000, true);
                    if (jm5Security.ReAuthed)
                    {
                        SecurityCredInfo.SaveAuthInfo(jm5Security);
                        jm5Security.ReAuthed = false;
                    }

                    // HTTP 2xx only passed
                    if (jsonResult.Status == ResultStatus.OKStatusCode)
                    {
                        string upgradeDownloadURL = "";

                        upgradeDownloadURL = jsonResult.Data;

                        // bounding quotes are appearing, strip them
                        if (!string.IsNullOrEmpty(upgradeDownloadURL) && upgradeDownloadURL.StartsWith("\"") && upgradeDownloadURL.EndsWith("\""))
                        {
                            upgradeDownloadURL = upgradeDownloadURL.Substring(1, upgradeDownloadURL.Length - 2);
                        }

                        // Logs the local time in the "d / M H: mm " pattern.
                        DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage:UpgradeFound:" + DateTime.Now.ToString("d / M H: mm "));
                        OnUpgradeCheckSuccess(upgradeDownloadURL);
                    }
                    else if (jsonResult.Status == ResultStatus.Timeout)
                        OnUpgradeCheckSilentlyEnd();     // just reset
                    else if (jsonResult.StatusCode == HttpStatusCode.NotModified)
                        OnUpgradeCheckSilentlyEnd();     // just reset
                    else
                        throw new Exception(jsonResult.ErrorMsg);
                }
                catch (Exception ex)
                {
                    // Maps the message to the alert text. A message with "default"
                    // (case-sensitive) gets a linker-option hint in front. A message with "or more
                    // errors" in any case, as in "One or more errors occurred.", becomes a generic
                    // line. Anything else is shown as it is.
                    if (ex.Message.Contains("default"))
                    {
                        OnUpgradeCheckFailure("Disable \"Link All Assemblies\" in the linker options\n\n" + ex.Message);
                    }
                    else if (ex.Message.ToLower().Contains("or more errors"))
                    {
                        OnUpgradeCheckFailure("Failed to check for upgrade");
                    }
                    else
                    {
                        OnUpgradeCheckFailure(ex.Message);
                    }
                }
            });
        }
        #endregion

        #endregion

        #region "Screen Transitions"
        /// <summary>
        /// Each launch method stops the animation and sets the flag that makes buttonLogout_Click
        /// return. It then pushes its page with ReceivedJM5Closed subscribed to the page's close
        /// event.
        /// </summary>
        private async void LaunchSharedMenu()
        {
            StopAllAnimations("LoginPage:LaunchSharedMenu");
            PreventTimerAndScreenTransitionButtonClicks = true;

            SharedMenuPage page = new SharedMenuPage(new JM5FormStartArgs(JMProcess.Menu, "", "", "", StatusStackBackFlowType.PopForwardBackoutState, ""));
            page.OnJM5FormClose += ReceivedJM5Closed;
            await Application.Current.MainPage.Navigation.PushAsync(page);
        }

        private async void LaunchConfiguration()
        {
            StopAllAnimations("LoginPage:LaunchConfiguration");
            PreventTimerAndScreenTransitionButtonClicks = true;

            ConfigurePage page = new ConfigurePage();
            page.OnJM5FormClose += ReceivedJM5Closed;
            await Application.Current.MainPage.Navigation.PushAsync(page);
        }

        private async void LaunchDynamicScreen(Dictionary<string, object> values)
        {
            StopAllAnimations("LoginPage:LaunchDynamicScreen");
            PreventTimerAndScreenTransitionButtonClicks = true;

            // The dynamic page gets the caller's values dictionary in its start arguments.
            DynamicPage page = new DynamicPage(new JM5FormStartArgs(JMProcess.Dynamic, "", "", "", StatusStackBackFlowType.PopForwardBackoutState, "", values));
            page.OnJM5FormClose += ReceivedJM5Closed;
            await Application.Current.MainPage.Navigation.PushAsync(page);
        }
        #endregion

        #region "ReceivedJM5ConfigurationClosed (When User closes config form)"
        /// <summary>
        /// Logs a one-line summary of the closed form's result. Then it pops the pushed page and
        /// acts on FromProcess: Menu means logout, Dynamic can continue a profile login, and
        /// Configure triggers re-checks.
        /// </summary>
        private async void ReceivedJM5Closed(object sender, JM5FormResultEventArgs e)
        {
            string dbMsg = e.ResultIsOK ? "Result [OK]" : "Result [CANCELLED]";
            dbMsg += " - FromProcess [" + e.FromProcess.ToString() + "] - BackFlowType [" + e.BackFlowType.ToString() + "] - T/S/A [" + e.JMType + "/" + e.JMStatus + "/" + e.JMAction +
                     "]";
            DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "LoginPage:ReceivedJM5Closed(): " + dbMsg);

            // Closing the shared menu ends the session. A logout record is queued, remembered IDs
            // are cleared as their settings require, and the configuration is saved.
            if (e.FromProcess == JMProcess.Menu)
            {
                await Application.Current.MainPage.Navigation.PopAsync();

                // We dont care here whether worked or not, gets valid data, simple
                double? latitude, longitude;
                DateTime? locationTime;
                long? locationTimeTicks = null;
                // locationTimeTicks stays null unless a location from the last 300 seconds is
                // available.
                if (SingletonSharedData.Instance.Locked_LocationIsRecent(300, out latitude, out longitude, out locationTime))
                {
                    locationTimeTicks = ((DateTime)locationTime).Ticks;
                }

                // The logout record stamps CurrentTime in UTC ticks, carries the current IDs,
                // profile and device details, and has Status "Logout".
                string sendResult = JsonConvert.SerializeObject(new
                {
                    CurrentTime = DateTime.Now.ToUniversalTime().Ticks,
                    ID1 = SingletonSharedData.Instance.Locked_Get(SDString.ID1),
                    ID2 = SingletonSharedData.Instance.Locked_Get(SDString.ID2),
                    ID3 = SingletonSharedData.Instance.Locked_Get(SDString.ID3),
                    IDs = SingletonSharedData.Instance.Locked_Get(SDString.IDs),
                    Profile = SingletonSharedData.Instance.Locked_Get(SDString.Profile),
                    Status = "Logout",
                    AppVersion = DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                    OsVersion = DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                    DeviceType = Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType),
                    Latitude = latitude,
                    Longitude = longitude,
                    LocationCaptureTime = locationTimeTicks
                });

                DAL.AddToQueue("logout", sendResult, "");

                // We must only save the config after writing to the database since it converts to JSON in the upload to PutSync
                // if IDs are persisted, SingleSharedData Update call will over-write config
                lock (SingletonSharedData.Instance.lockVersions)
                {
                    if (SingletonSharedData.Instance.WorkflowSettings != null)
                    {
                        if (SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID1Settings.MemoryStyle == LoginMemoryStyle.Search_Style)
                        {
                            SingletonSharedData.Instance.JM5Configuration.ID1 = "";
                            ID1Candidate = "";
                        }
                        if (SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID2Settings.MemoryStyle == LoginMemoryStyle.Search_Style)
                        {
                            SingletonSharedData.Instance.JM5Configuration.ID2 = "";
                            ID2Candidate = "";
                        }
                        if (SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID3Settings.MemoryStyle == LoginMemoryStyle.Search_Style)
                        {
                            SingletonSharedData.Instance.JM5Configuration.ID3 = "";
                            ID3Candidate = "";
                        }
                    }
                    SingletonSharedData.Instance.JM5Configuration.LoggedIn = false;
                    SingletonSharedData.Instance.JM5Configuration.LoginName = "";
                    DAL.SaveConfig(SingletonSharedData.Instance.JM5Configuration);
                }

                // If the service is bound, it is told of the change and asked to download now.
                if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                {
                    DependencyService.Get<IDS_ServicesControl>().ConfigChanged(true);

                    DependencyService.Get<IDS_ServicesControl>().DownloadNowRequested(); // get json menu data for mobile workflow
                }

                RedisplayUIControls();
            }
            else
            {
                if (e.FromProcess == JMProcess.Dynamic)
                {
                    await Application.Current.MainPage.Navigation.PopAsync();

                    // A cancelled dynamic form just returns to this page; an OK result continues
                    // the login for profileValidating.
                    if (e.ResultIsOK)
                    {
                        DoProfileLogin(profileValidating);
                    }
                }
                else if (e.FromProcess == JMProcess.Configure)
                {
                    await Application.Current.MainPage.Navigation.PopAsync();

                    DependencyService.Get<IDS_ServicesControl>().VersionsCheckRequired();          // only when navigating away
                    RedisplayUIControls();

                    if (e.ResultIsOK && SingletonSharedData.Instance.Locked_HasConfig())
                    {
                        try
                        {
                            if (DependencyService.Get<IDS_ServicesControl>().CheckPlayServicesAvailable())
                            {
                                DependencyService.Get<IDS_ServicesControl>().RegistrationService();          // JUST IN CASE!
                            }
                        }
                        catch (Exception ex)
                        {
                            DAL.LogException("Send Push after configure", ex);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
