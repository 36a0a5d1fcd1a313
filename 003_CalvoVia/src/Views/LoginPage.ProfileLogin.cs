/*
 * Refreshes the login screen from the settings held in SingletonSharedData and runs the profile
 * login flow. RedisplayUIControls shows one of two views. If the settings have not arrived, it
 * shows a "waiting for settings" count. Otherwise it fills in the logo, company name, exit button,
 * the three ID sections and up to two profile buttons, whose StyleId holds a profile name. A
 * profile button click, after a one-second debounce kept in NextButtonClickTime, calls
 * DoProfileLogin. That method checks the profile's required ID candidates under lockVersions, then
 * calls TryWebLoginSync either to validate only and open a questionnaire screen, or to log in
 * fully. A full login stores state, queues a "login" record and opens the shared menu.
 */
using Autofac;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using CalvoVia.IoC;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Linq;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;

namespace CalvoVia.Views
{
    public partial class LoginPage : JMBasePage
    {
        /// <summary>
        /// Can be called again at any time, because it starts by hiding the shutdown and upgrade
        /// controls and clearing the upgrade StyleId; they reappear only if the current settings
        /// turn them back on below.
        /// </summary>
        public void RedisplayUIControls()
        {
            stackShutdownOrUpgrade.IsVisible = false;
            buttonShutdown.IsVisible = false;
            buttonUpgrade.IsVisible = false;
			buttonUpgrade.StyleId = "";

			// Set inside the locked block but acted on only after the lock and the finally block,
			// so SilentlyCheckForUpgrade never runs while lockVersions is held.
			bool showCheckForUpgrade = false;

            // A null LoggedIn value counts as not logged in, so the logout area shows only when
            // config exists and the flag is explicitly true.
            if (SingletonSharedData.Instance.Locked_HasConfig() && (SingletonSharedData.Instance.Locked_Get(SDBool.LoggedIn) ?? false))
            {
                stackLogout.IsVisible = true;

            }
            else
            {
                stackLogout.IsVisible = false;
            }

            // True for the whole redraw; the finally block resets it even when an exception
            // escapes, for example from an invalid Base64 logo.
            SettingIDValues = true;

            try
            {
                // All settings checks and reads below happen while holding lockVersions, the same
                // lock DoProfileLogin takes before reading the login settings.
                lock (SingletonSharedData.Instance.lockVersions)
                {
                    // Settings count as not ready when either settings object is null or the
                    // workflow version is the string "0"; a progress view then replaces the ID
                    // entry UI.
                    if (null == SingletonSharedData.Instance.WorkflowSettings
                        || null == SingletonSharedData.Instance.ThingSettings
					    || (SingletonSharedData.Instance.WorkflowSettings.version == "0"))
				    {
                        buttonShutdown.IsVisible = false;
                        imageCompanyLogo1.Source = "";
                        lblCompany.Text = SingletonSharedData.Instance.Locked_Get(SDString.CompanyName);
                        lblCompany.IsVisible = !string.IsNullOrEmpty(lblCompany.Text);
                        // Six settings groups are checked, and each one bumps needed. A loaded
                        // group bumps has; a missing one appends "\r\n" and its name to missing.
                        // With only screens and lists loaded, has is 2, needed is 6 and the label
                        // reads "2 of 6".
                        int needed = 0;
                        int has = 0;
                        string missing = "";

                        needed++;
                        if (null == SingletonSharedData.Instance.barcodeMasks
                            || null == SingletonSharedData.Instance.barcodeMasks.types
                            || 0 == SingletonSharedData.Instance.barcodeMasks.types.Count)
                        {
                            missing += "\r\nbarcode masks";
                        }
                        else
                        {
                            has++;
                        }

                        needed++;
                        if (null == SingletonSharedData.Instance.DynamicScreens
                            || null == SingletonSharedData.Instance.DynamicScreens.screens
                            || 0 == SingletonSharedData.Instance.DynamicScreens.screens.Count)
                        {
                            missing += "\r\nscreens";
                        }
                        else
                        {
                            has++;
                        }

                        needed++;
                        if (null == SingletonSharedData.Instance.SyncLists
                            || null == SingletonSharedData.Instance.SyncLists.items
                            || 0 == SingletonSharedData.Instance.SyncLists.items.Count)
                        {
                            missing += "\r\nlists";
                        }
                        else
                        {
                            has++;
                        }

                        needed++;
                        if (null == SingletonSharedData.Instance.StatusStack
                            || null == SingletonSharedData.Instance.StatusStack.types
                            || 0 == SingletonSharedData.Instance.StatusStack.types.Count)
                        {
                            missing += "\r\nstatus workflow";
                        }
                        else
                        {
                            has++;
                        }

                        needed++;
                        if (null == SingletonSharedData.Instance.ThingSettings
                            || null == SingletonSharedData.Instance.ThingSettings.Items
                            || 0 == SingletonSharedData.Instance.ThingSettings.Items.Count)
                        {
                            missing += "\r\nbusiness logic";
                        }
                        else
                        {
                            has++;
                        }

                        needed++;
                        if (null == SingletonSharedData.Instance.WorkflowSettings
						    || (SingletonSharedData.Instance.WorkflowSettings.version == "0"))
                        {
                            missing += "\r\nprofiles";
                        }
                        else
                        {
                            has++;
                        }
                        // Drops the two characters of the first "\r\n" separator so the name list
                        // does not start with a line break.
                        if (missing.Length > 2)
                        {
                            missing = missing.Remove(0, 2);
                        }
                        ID1Container.IsVisible = true;
                        ID1Title.Text = "waiting for settings...";
                        // The shortest group name is five characters, so any missing group leaves
                        // more than two characters after trimming; with all six present missing
                        // stays "" and the count label hides.
                        ID1Label.IsVisible = missing.Length > 2;
                        ID1Label.Text = string.Format("{0} of {1}", has, needed);
                        ID1MainLabel.IsVisible = false;
                        ID1Entry.IsVisible = false;
                        ID1PickList.IsVisible = false;
                        ID2Container.IsVisible = false;
                        ID3Container.IsVisible = false;
                        profileButtonsContainer.IsVisible = false;
                    }
                    else
                    {
                        string encodedImage;

                        // The logo is stored as a Base64 string; null or empty clears the image,
                        // and anything else is decoded to bytes here.
                        encodedImage = SingletonSharedData.Instance.Locked_Get(SDString.CompanyLogo1);
                        if (string.IsNullOrEmpty(encodedImage))
                        {
                            imageCompanyLogo1.Source = "";
                        }
                        else
                        {
                            byte[] bytes = Convert.FromBase64String(encodedImage);
                            // The stream factory captures bytes, so every time the source asks for
                            // the image it gets a fresh MemoryStream over the same array.
                            var image = new Xamarin.Forms.Image
                            {
                                Source = ImageSource.FromStream(() => new System.IO.MemoryStream(bytes))
                            };
                            _imgCompanyLogo1 = image;        // keep this image alive so it is not garbage collected
                            imageCompanyLogo1.Source = "";   // Sometimes Xamarin caches so setting to same image as before will do nothing. 
                            imageCompanyLogo1.Source = _imgCompanyLogo1.Source;
                        }
                        lblCompany.Text = SingletonSharedData.Instance.Locked_Get(SDString.CompanyName);
                        lblCompany.IsVisible = !string.IsNullOrEmpty(lblCompany.Text);

                        // The exit button shows only when ShowExitButton is set, and a blank
                        // ExitLabel falls back to the default text.
                        if (SingletonSharedData.Instance.WorkflowSettings.ShowExitButton)
                        {
                            string exitLabel = SingletonSharedData.Instance.WorkflowSettings.ExitLabel;
                            if (string.IsNullOrEmpty(exitLabel))
                            {
                                exitLabel = "Shutdown PelriNo";
                            }
                            buttonShutdown.Text = exitLabel;
                            buttonShutdown.IsVisible = true;
                            stackShutdownOrUpgrade.IsVisible = true;
                        }

                        // Each ID section gets its own settings, the current candidate and the
                        // stored saved value, plus whether the next ID is enabled; ID3 passes
                        // false because no fourth ID follows it.
                        RedisplaySingleIDSection(1, ref ID1Container, ref ID1Title, ref ID1Label, ref ID1MainLabel, ref ID1Entry, ref ID1PickList, ref ID1SpinCodes, ref ID1SpinTexts, SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID1Settings, ID1Candidate, SingletonSharedData.Instance.Locked_Get(SDString.ID1), SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID2Settings.Enabled);
                        RedisplaySingleIDSection(2, ref ID2Container, ref ID2Title, ref ID2Label, ref ID2MainLabel, ref ID2Entry, ref ID2PickList, ref ID2SpinCodes, ref ID2SpinTexts, SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID2Settings, ID2Candidate, SingletonSharedData.Instance.Locked_Get(SDString.ID2), SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID3Settings.Enabled);
                        RedisplaySingleIDSection(3, ref ID3Container, ref ID3Title, ref ID3Label, ref ID3MainLabel, ref ID3Entry, ref ID3PickList, ref ID3SpinCodes, ref ID3SpinTexts, SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ID3Settings, ID3Candidate, SingletonSharedData.Instance.Locked_Get(SDString.ID3), false);


                        // Only the first two ProfileSettings entries get buttons. Each button's
                        // StyleId receives the profile name that ProfileButton_Clicked later
                        // passes to DoProfileLogin; with one entry, profileButton2 is hidden.
                        if (SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileSettings.Count == 0)
                        {
                            profileButtonsContainer.IsVisible = false;
                        }
                        else
                        {
                            profileButtonsContainer.IsVisible = true;
                            profileButton1.StyleId = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileSettings[0].Profile;
                            profileButton1.IsVisible = true;
                            profileButton1.Text = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileSettings[0].ButtonText;

                            if (SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileSettings.Count < 2)
                            {
                                profileButton2.IsVisible = false;
                            }
                            else
                            {
                                profileButton2.StyleId = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileSettings[1].Profile;
                                profileButton2.IsVisible = true;
                                profileButton2.Text = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileSettings[1].ButtonText;
                            }
                        }

                        // auto check for upgrade if enabled
                        if (SingletonSharedData.Instance.JM5Configuration.UpgradeCheckEnabled.GetValueOrDefault(false))
                        {
                            // A null UpgradeCheckEnabled counts as false; the check itself is
                            // deferred until the lock is released.
                            showCheckForUpgrade = true;
                        }


                    }
                }
            }
            finally
            {
                SettingIDValues = false;
            }

            //additional work
            if (showCheckForUpgrade)
            {
                // Runs after lockVersions is released and SettingIDValues is back to false.
                SilentlyCheckForUpgrade();
            }
        }


        /// <summary>
        /// Maps an entry type to a soft keyboard. A value of 0 returns at once, leaving both the
        /// keyboard and the password masking unchanged. EntryMemoPassword gets the URL keyboard.
        /// Hidden password types set IsPassword only when the input is an Entry; other InputView
        /// kinds such as Editor are left unmasked.
        /// </summary>
        private void SetEntryKeyboardType(Xamarin.Forms.InputView input, ScreenEditTextEntryType type)
        {
            switch (type)
            { 
                case ScreenEditTextEntryType.EntryDecimal:
                case ScreenEditTextEntryType.EntryDecimalPassword:
                case ScreenEditTextEntryType.EntryNumber:
                case ScreenEditTextEntryType.EntryNumberPassword:
                    input.Keyboard = Keyboard.Numeric;
                    break;
                case ScreenEditTextEntryType.EntryEmail:
                    input.Keyboard = Keyboard.Email;
                    break;
                case ScreenEditTextEntryType.EntryPhone:
                    input.Keyboard = Keyboard.Telephone;
                    break;
                case ScreenEditTextEntryType.EntryWebAddr:
                    input.Keyboard = Keyboard.Url;
                    break;
                case ScreenEditTextEntryType.EntryMemoPassword:
                    input.Keyboard = Keyboard.Url;
                    break;
                case 0:
                    return;
                default:
                    input.Keyboard = Keyboard.Default;
                    break;
            }
            if (type.IsHiddenPasswordType())
            {
                if (input is Entry entry)
                {
                    entry.IsPassword = true;
                }
            }
        }


        private void TapGestureRecognizer_ForZXing_Tapped(object sender, EventArgs e)
        {
            //Guard against 2 clicks at once
            if (DateTime.Now.AddSeconds(30) < NextButtonClickTime)
            {
                // If the stored time is more than 30 seconds ahead, for example after the device
                // clock was set back, it is pulled back to now so taps are not blocked for long.
                NextButtonClickTime = DateTime.Now;
            }
            // Taps before NextButtonClickTime are dropped. A tap at 10:00:00.000 sets it to
            // 10:00:01.000, so a second tap at 10:00:00.500 returns here.
            if (DateTime.Now < NextButtonClickTime)
            {
                return;
            }
            NextButtonClickTime = DateTime.Now.AddSeconds(1);


            // A scanner page is pushed onto the navigation stack. The result handler can fire more
            // than once, so it stops scanning and then, on the main thread, checks and clears
            // myIsScanning. Only the first result reaches OnBarcode and pops the page.
            var scanPage = new ZXingScannerPage();
            bool myIsScanning = true;
            scanPage.OnScanResult += (result) => {
                //Stop scanning immediately
                scanPage.IsScanning = false;

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (myIsScanning)
                    {
                        myIsScanning = false;

                        //pull out barcode and pass to ScanValues
                        string barcode = result.Text.Trim();
                        OnBarcode(barcode, true);

                        //Pop the scanner page
                        Navigation.PopAsync();
                    }

                });
            };

            Navigation.PushAsync(scanPage);

            
            // PushAsync is not awaited, so the one-second window restarts as soon as the push has
            // been started.
            NextButtonClickTime = DateTime.Now.AddSeconds(1);
        }


        /// <summary>
        /// The first guard drops clicks while a timer tick or screen transition is in progress; the
        /// same 30-second clamp and one-second debounce as the scanner tap follow.
        /// </summary>
        private void ProfileButton_Clicked(object sender, EventArgs e)
        {
            //Guard against button clicks while the 1 second timer is firing or a screen refresh is in progress
            if (PreventTimerAndScreenTransitionButtonClicks) 
			{ 
				return;
			}

            //Guard against 2 clicks at once
            if (DateTime.Now.AddSeconds(30) < NextButtonClickTime)
            {
                NextButtonClickTime = DateTime.Now;
            }
            if (DateTime.Now < NextButtonClickTime)
            {
                return;
            }
            NextButtonClickTime = DateTime.Now.AddSeconds(1);

            // The profile name comes from the button's StyleId, which RedisplayUIControls filled
            // from ProfileSettings.
            string profile = (sender as Button).StyleId;

            DoProfileLogin(profile);
            // DoProfileLogin runs synchronously, including its network call, so the window is
            // restarted from the end of the login attempt rather than its start.
            NextButtonClickTime = DateTime.Now.AddSeconds(1);
        }


        /// <summary>
        /// Runs in two phases. Under lockVersions it finds the profile, rejects missing required
        /// IDs, builds the ids string and decides on a questionnaire. Outside the lock it calls
        /// TryWebLoginSync. With ID1 "123" and ID3 "ABC", both required and marked as IDs, ids
        /// becomes "ID1:123_ID3:ABC".
        /// </summary>
        public void DoProfileLogin(string sProfile)
        {
            // Requested before any of the location recency checks made later in the login.
            SingletonSharedData.Instance.Locked_ForceLocationUpdate();

            bool doQuestionnaire = false;
            string questionnaireScreen = "";
            string persistedQuestionnaireTimeField = "";
            string ids = "";
            bool allowOfflineLogin = true;
            bool deleteThingsOnCredentialChange = false;
            lock (SingletonSharedData.Instance.lockVersions)
            {
                // An unknown profile name only raises an alert and returns; no login state
                // changes.
                var profile = SingletonSharedData.Instance.WorkflowSettings.LoginSetings.ProfileFor(sProfile);
                if (null == profile)
                {
                    DependencyService.Get<IDS_SYREVIA>().LongAlert(string.Format("Profile[{0} does not exist.", sProfile), 0);
                    return;
                }

                allowOfflineLogin = profile.AllowOfflineLogin;
                deleteThingsOnCredentialChange = profile.DeleteThingsOnCredentialChange;
                // An empty required candidate shows the profile's own error text and stops the
                // login. A candidate goes into ids only when it is both required and marked as an
                // ID, so optional IDs never affect ids.
                if (profile.ID1Required)
                {
                    if (string.IsNullOrEmpty(ID1Candidate))
                    {
                        DependencyService.Get<IDS_SYREVIA>().LongAlert(profile.ID1RequiredErrorText, 0);
                        return;
                    }
                    if (profile.ID1IsID)
                    {
                        ids += (string.IsNullOrEmpty(ids) ? "" : "_") + "ID1:"+ID1Candidate;
                    }
                }
                if (profile.ID2Required)
                {
                    if (string.IsNullOrEmpty(ID2Candidate))
                    {
                        DependencyService.Get<IDS_SYREVIA>().LongAlert(profile.ID2RequiredErrorText, 0);
                        return;
                    }
                    if (profile.ID2IsID)
                    {
                        ids += (string.IsNullOrEmpty(ids) ? "" : "_") + "ID2:" + ID2Candidate;
                    }
                }
                if (profile.ID3Required)
                {
                    if (string.IsNullOrEmpty(ID3Candidate))
                    {
                        DependencyService.Get<IDS_SYREVIA>().LongAlert(profile.ID3RequiredErrorText, 0);
                        return;
                    }
                    if (profile.ID3IsID)
                    {
                        ids += (string.IsNullOrEmpty(ids) ? "" : "_") + "ID3:" + ID3Candidate;
                    }
                }

                // Any questionnaire type not listed leaves doQuestionnaire false.
                switch (profile.LoginQuestionnaireType)
                {
                    case QuestionnaireType.None:
                        doQuestionnaire = false;
                        break;

                    case QuestionnaireType.Always:
                        doQuestionnaire = true; 
                        break;

                    // The persisted key combines the profile and ids, so each profile and
                    // credential pair is tracked separately; profile "DRIVER" with ids "ID1:42"
                    // uses "LOGINQUESTIONNAIRE_DRIVER_ID1:42".
                    case QuestionnaireType.Every16Hours:
                        doQuestionnaire = true;
                        //LOGINQUESTIONNAIRE_{Profile}_{IDs}
                        persistedQuestionnaireTimeField = string.Format("LOGINQUESTIONNAIRE_{0}_{1}", profile.Profile, ids);
                        var lastTimeFilledIn = SingletonSharedData.Instance.Locked_GetPersistedVariable(persistedQuestionnaireTimeField);
                        // An empty value, or one that does not match the exact "dd-MMM-yyyy
                        // HH:mm:ss.fff" format, keeps the questionnaire on. The null provider
                        // means the month abbreviation is parsed in the current culture.
                        if (!string.IsNullOrEmpty(lastTimeFilledIn))
                        {
                            DateTime lastTimeFilledInDateTime = DateTime.MinValue;
                            if (System.DateTime.TryParseExact(lastTimeFilledIn, @"dd-MMM-yyyy HH:mm:ss.fff",null, System.Globalization.DateTimeStyles.None, out lastTimeFilledInDateTime))
                            {
                                // Filled in at 08:00 and logging in at 20:00 gives 24:00 > 20:00,
                                // so it is skipped; logging in at 01:00 the next day gives 00:00 <
                                // 01:00, so it is shown.
                                if (lastTimeFilledInDateTime.AddHours(16) > DateTime.Now)
                                {
                                    doQuestionnaire = false; //no need to do the questionnaire - latest one was less than 16 hours ago.
                                }
                            }
                        }
                        break;
                }

                // A questionnaire screen that does not exist is logged and dropped, and the flow
                // falls through to a normal login.
                if (doQuestionnaire)
                {
                    questionnaireScreen = profile.LoginQuestionnaireScreen;
                    if (!SingletonSharedData.Instance.DynamicScreens.ScreenExists(questionnaireScreen))
                    {
                        DAL.LogWarning("LOGIN Questionnaire", string.Format("Skipping Questionnaire. Screen does not exist [{0}]", questionnaireScreen), LogTo.Both);
                        doQuestionnaire = false;
                        questionnaireScreen = "";
                    }
                }
            }


            // Questionnaire path: the server is asked only to validate. With offline login
            // allowed, a null result (no answer) still counts as valid. Otherwise only a result
            // with Status 1 proceeds; any other outcome ends the method with nothing launched,
            // because the normal login block below needs doQuestionnaire to be false.
            if (doQuestionnaire)
            {
                var validateResult = TryWebLoginSync(sProfile, ID1Candidate, ID2Candidate, ID3Candidate, true, allowOfflineLogin);
                if (allowOfflineLogin || validateResult != null)
                {
                    if (null == validateResult || validateResult.Status == 1)
		            {
			            //successful validation
                        profileValidating = sProfile;

                        // The candidates, profile, validated name ("" when offline) and the
                        // questionnaire time key are left in globalVariableCache for the
                        // questionnaire screen to use.
                        SingletonSharedData.Instance.globalVariableCache["ID1CANDIDATE"] = ID1Candidate;
                        SingletonSharedData.Instance.globalVariableCache["ID2CANDIDATE"] = ID2Candidate;
                        SingletonSharedData.Instance.globalVariableCache["ID3CANDIDATE"] = ID3Candidate;
                        SingletonSharedData.Instance.globalVariableCache["PROFILECANDIDATE"] = sProfile;
                        SingletonSharedData.Instance.globalVariableCache["ID1CANDIDATENAME"] =  null == validateResult ? "" : validateResult.Text;
                        SingletonSharedData.Instance.globalVariableCache["QUESTIONNAIRETIMEFIELD"] = persistedQuestionnaireTimeField;

                        // Navigation values for LaunchDynamicScreen: loginID is the profile,
                        // screen is the questionnaire, and type, status, action, entity and nav
                        // paths are empty, with path fields taken from a new JMPathItem.
                        Dictionary<string, object> updates = new Dictionary<string, object>();

	                    updates.Add("jmtype", "");
	                    updates.Add("jmstatus", "");
	                    updates.Add("jmaction", "");

	                    updates.Add("loginID", sProfile);
	                    updates.Add("screen", questionnaireScreen);
	                    updates.Add("entityid", "");

	                    updates.Add("relativenavpath1", "");
	                    updates.Add("islocalnavpath1", "");
	
	                    updates.Add("relativenavpath2", "");
	                    updates.Add("islocalnavpath2", "");
	
	                    JMPathItem path = new JMPathItem();
	                    updates.Add("rowpath", path.rowPath);
	                    updates.Add("typestatusnavpath", path.typeStatusPath);
	                    updates.Add("propertiesnavpath", path.propertiesPath);
	                    updates.Add("typestatusarelocal", path.typeStatusAreLocal.ToString());
                        updates.Add("propertiesarelocal", path.propertiesAreLocal.ToString());

                        LaunchDynamicScreen(updates);
                        return;
		            }
                }
            }

            if (!doQuestionnaire)
            {

                // Normal login path: the same offline rule as validation applies. A null result
                // counts as success only when offline login is allowed, and a non-null result must
                // have Status 1.
                var loginResult = TryWebLoginSync(sProfile, ID1Candidate, ID2Candidate, ID3Candidate, false, allowOfflineLogin);
                if (allowOfflineLogin || loginResult != null)
                {
                    if (null == loginResult || loginResult.Status == 1)
                    {
                        //successful login

                        var lastIDs = SingletonSharedData.Instance.Locked_GetDBValue("LAST_LOGGEDIN_CREDENTIALS");
                        // Things and alerts are wiped only when the profile asks for it, a
                        // previous credential string exists, and ids differ from it ignoring case.
                        // The very first login, with no stored value, keeps existing data.
                        if (deleteThingsOnCredentialChange && !string.IsNullOrEmpty(lastIDs))
                        {
                            if (0 != string.Compare(ids, lastIDs, StringComparison.CurrentCultureIgnoreCase))
                            {
                                //delete all things
                                DAL.ClearDBThings();
                                DAL.ClearJMAlerts();
                                SingletonSharedData.Instance.Locked_SetAlerts(null);
                            }
                        }
                        // Stored on every successful login, so the next comparison is against this
                        // login's ids.
                        SingletonSharedData.Instance.Locked_SetDBValue("LAST_LOGGEDIN_CREDENTIALS", ids);



                        double? latitude, longitude;
                        DateTime? gpsUtcTime;
                        long? gpsUtcTicks = null;

                        // Only a location from the last 300 seconds fills gpsUtcTicks; the
                        // latitude and longitude out values are serialized as returned either way.
                        bool locationRecent = SingletonSharedData.Instance.Locked_LocationIsRecent(300, out latitude, out longitude, out gpsUtcTime);
                        if (locationRecent)
                        {
                            gpsUtcTicks = gpsUtcTime.Value.Ticks;
                        }

                        // The login record is serialized to JSON, using each member name (for
                        // example ID1Candidate) as its property name, with dateTime in UTC ticks.
                        string loggingInParams = JsonConvert.SerializeObject(new
                        {
                            dateTime = DateTime.Now.ToUniversalTime().Ticks,
                            ID1Candidate,
                            ID2Candidate,
                            ID3Candidate,
                            IDs = ids,
                            LoginName = (null == loginResult ? "" : loginResult.Text),
                            Profile = sProfile,
                            App_Version = DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                            OS_Version = DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                            Platform = Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType),
                            Latitude = latitude,
                            Longitude = longitude,
                            GPSUTCTime = gpsUtcTicks
                        });

			            DAL.AddToQueue("login", loggingInParams, "");

			            //Save state
			            SingletonSharedData.Instance.Locked_Set(SDString.ID1, ID1Candidate);
                        SingletonSharedData.Instance.Locked_Set(SDString.ID2, ID2Candidate);
                        SingletonSharedData.Instance.Locked_Set(SDString.ID3, ID3Candidate);
                        SingletonSharedData.Instance.Locked_Set(SDString.IDs, ids);
                        SingletonSharedData.Instance.Locked_Set(SDString.Profile, sProfile);
                        SingletonSharedData.Instance.Locked_Set(SDString.LoginName, null == loginResult ? "" : loginResult.Text);
                        SingletonSharedData.Instance.Locked_Set(SDBool.LoggedIn, true);
                        // JM5Configuration is saved while holding lockConfig, after the IDs,
                        // profile, login name and LoggedIn flag have been set.
                        lock (SingletonSharedData.Instance.lockConfig)
                        {
                            DAL.SaveConfig(SingletonSharedData.Instance.JM5Configuration);
                        }

                        // Services are told about the config change and asked to download only
                        // when the location service is bound.
                        if (DependencyService.Get<IDS_ServicesControl>().LocationServiceIsBound())
                        {
                            DependencyService.Get<IDS_ServicesControl>().ConfigChanged(true);
                            DependencyService.Get<IDS_ServicesControl>().DownloadNowRequested();
                        }
                        // The candidates are cleared only after all state above has been stored
                        // from them.
                        keepIDCandidates = false;
                        ID1Candidate = "";
                        ID2Candidate = "";
                        ID3Candidate = "";

                        // A pending break start queues a single "breakend" message, then the
                        // stored value is blanked so the next login does not send it again.
                        if (!String.IsNullOrEmpty(SingletonSharedData.Instance.Locked_GetDBValue("breakstart")))
                        {
                            AlertHelper.QueueBreakMessage("breakend", "OK", "", "Logged In", DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(), DependencyService.Get<IDS_SYREVIA>().GetOsVersion(), Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType));
                            SingletonSharedData.Instance.Locked_SetDBValue("breakstart", "");
                        }

                        // Reached only on success; any failed login leaves the user on this page
                        // with whatever alert TryWebLoginSync showed.
                        LaunchSharedMenu();
                    }
				}
            }

        }


        /// <summary>
        /// Blocking call that returns the parsed LoginResponse when the server answers with an OK
        /// status, and null on any failure. When offline login is not allowed, it checks
        /// connectivity first, and an "Offline" exception goes straight to the catch. Callers treat
        /// null as an offline success only when offline login is allowed.
        /// </summary>
        public LoginResponse TryWebLoginSync(string profile, string id1, string id2, string id3, bool validateOnly, bool allowOfflineLogin)
        {
            LoginResponse loginResult = null;

            try
            {
                if (!allowOfflineLogin)
                {
                    string isConnected = "";
                    if (!ContainerConfig.Container.Resolve<IJM5Service>().IsConnected(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), out isConnected))
                    {
                        throw new ApplicationException("Offline");
                    }
                }
                double latitude, longitude;
                DateTime gpsUtcTime;
                // Location is attached only when fixed within the last 60 seconds, a tighter
                // window than the 300 seconds used for the queued login record.
                bool locationRecent = SingletonSharedData.Instance.Locked_LocationIsRecent(60, out latitude, out longitude, out gpsUtcTime);
                LoginRequest loginRequest = new LoginRequest()
                {
                    Profile = profile,
                    ID1 = id1,
                    ID2 = id2,
                    ID3 = id3,
                    App_Version = DependencyService.Get<IDS_SYREVIA>().GetAppVersionCode(),
                    OS_Version = DependencyService.Get<IDS_SYREVIA>().GetOsVersion(),
                    Platform = Enum.GetName(typeof(PlatformDeviceType), ContainerConfig.DeviceType)
                };

                // Validate_Only is set only when true and otherwise keeps its default.
                if (validateOnly)
                {
                    loginRequest.Validate_Only = validateOnly;
                }
                if (locationRecent)
                {
                    loginRequest.Latitude = latitude;
                    loginRequest.Longitude = longitude;
                    loginRequest.GPSUTCTime = gpsUtcTime.Ticks;
                }

                // The device unique ID goes in the path and the tenant in the query, both
                // URL-encoded; a missing tenant ID is sent as "0".
                string url = $"v2/syrevia/Login/{WebUtility.UrlEncode(DependencyService.Get<IDS_SYREVIA>().UniqueID())}?tenantid={WebUtility.UrlEncode(SingletonSharedData.Instance.Locked_Get(SDIntQ.TenantID).GetValueOrDefault(0).ToString())}";
                string json = JsonConvert.SerializeObject(loginRequest);

                // .Result blocks the calling thread until the stored auth info has loaded.
                SecurityCredInfo credInfo = SecurityCredInfo.LoadAuthInfo_Async().Result;
                CommsResult httpResult;
                // credInfo is passed by reference so the post can replace it; if it comes back
                // with ReAuthed set, the new credentials are saved and the flag is cleared.
                httpResult = JM5Comms.JM5Post(SingletonSharedData.Instance.Locked_Get(SDString.APIBaseUri), url, json, logTag, ref credInfo, true, 5000, true);
                //If auth was done, save it
                if (credInfo.ReAuthed)
                {
                    SecurityCredInfo.SaveAuthInfo(credInfo);
                    credInfo.ReAuthed = false;
                }

                if (httpResult.Status == ResultStatus.OKStatusCode)
                {
                    try
                    {
                        // Any deserialization error, including a body that deserializes to null
                        // and then fails on Status, is rethrown as "Login failed:..." and ends in
                        // the outer catch.
                        loginResult = JsonConvert.DeserializeObject<LoginResponse>(httpResult.Data);
                        if (loginResult.Status == 1)
                        {
                            // A Status of 1 shows a short "Validated" or "Logged In" alert; any
                            // other status shows the server's text and is still returned, so the
                            // caller sees a failure.
                            DependencyService.Get<IDS_SYREVIA>().ShortAlert(validateOnly ? "Validated" : "Logged In", 1);
                        }
                        else
                        {
                            DependencyService.Get<IDS_SYREVIA>().LongAlert(loginResult.Text, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException(string.Format("Login failed:{0}", ex.Message));
                    }
                }
                else
				{
                    throw new ApplicationException(string.Format("Login failed:{0}", httpResult.ErrorMsg));
				}
            }
            catch (Exception ex)
            {
                //Something bad happened
                loginResult = null;
                // When offline login is not allowed, the error message is shown. When it is
                // allowed, a full login shows "Offline Login", and a validate-only call stays
                // silent.
                if (!allowOfflineLogin)
                {
                    //Something bad happened - show the message from JM5Comms layer.
                    DependencyService.Get<IDS_SYREVIA>().LongAlert(ex.Message, 0);
                }
                else if (!validateOnly)
                {
                    DependencyService.Get<IDS_SYREVIA>().LongAlert("Offline Login", 0);
                }
            }
            return loginResult;
        }


        /// <summary>
        /// Waits 100 ms after an Entry gains focus, then moves the cursor to the start and selects
        /// all of the text; with null text only the cursor is moved.
        /// </summary>
        protected async void Entry_Focused(object sender, FocusEventArgs e)
        {
            if (sender is Entry)
            {
                await Task.Delay(100);

                (sender as Entry).CursorPosition = 0;
                if (null != (sender as Entry).Text)
                {
                    (sender as Entry).SelectionLength = (sender as Entry).Text.Length;
                }
            }
        }
    }
}
