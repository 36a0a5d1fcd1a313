using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using SYREVIA.Core.Shared;

namespace CalvoVia.Shared
{
    public class SecurityCredInfo
    {
        public SecurityCredInfo()
        {
            ReAuthed = false;
        }
        public SecurityCredInfo(string bearerToken, string jsonAuthObject, string authEndPoint)
        {
            BearerToken = bearerToken;
            JsonAuthObject = jsonAuthObject;
            AuthEndPoint = authEndPoint;
            ReAuthed = false;
        }
        public string BearerToken { get; set; }
        public string JsonAuthObject { get; set; }
        public string AuthEndPoint { get; set; }
        public Boolean ReAuthed { get; set; }

        // the ReAuthed flag is not copied; the recipient of this object determines whether it should reauth
        public void CopyFrom(SecurityCredInfo other)
        {
            BearerToken = other.BearerToken;
            JsonAuthObject = other.JsonAuthObject;
            AuthEndPoint = other.AuthEndPoint;
            ReAuthed = false;
        }

        public SecurityCredInfo DeepCopy()
        {
            // Like CopyFrom, the copy starts with ReAuthed false.
            return new SecurityCredInfo(BearerToken, JsonAuthObject, AuthEndPoint);
        }

        public String CreateAPILevelJsonAuthObjectString()
        {
            // Returns null when no configuration is loaded; a missing tenant ID is sent as "0".
            if (SingletonSharedData.Instance.Locked_HasConfig())
                return JsonConvert.SerializeObject(new { locationID = SingletonSharedData.Instance.JM5Configuration.TenantID.GetValueOrDefault(0).ToString(), userName = Constants.DEFTOKENUSERKEY, securityDef = Constants.DEFTOKENENTITY, pass = Constants.DEFTOKENP });
            else
                return null;
        }

        public static async Task<SecurityCredInfo> LoadAuthInfo_Async()
        {
            var sciRet = new SecurityCredInfo();

            // Without a configuration, every string is left null and no default auth object is
            // built.
            if (!SingletonSharedData.Instance.Locked_HasConfig())
                return sciRet;

            try
            {
                // Both values are read from the same store: if either secure-storage read throws,
                // both are re-read from the local database.
                sciRet.BearerToken = await SecureStorage.GetAsync("authbearertoken");
                sciRet.JsonAuthObject = await SecureStorage.GetAsync("authjsonobject");
            } catch (Exception ex) // secure storage can fail with a general exception, so fall back to the local database
            {
                sciRet.BearerToken = SingletonSharedData.Instance.Locked_GetDBValue("authbearertoken");
                sciRet.JsonAuthObject = SingletonSharedData.Instance.Locked_GetDBValue("authjsonobject");
            }

            // if we have no key, set up the default key.
            // the key has to be the API level key. This allows auth to access the correct *api* on every tenant.
            if (string.IsNullOrEmpty(sciRet.JsonAuthObject))
                sciRet.JsonAuthObject = sciRet.CreateAPILevelJsonAuthObjectString();

            // The endpoint is never saved with the token; it is always taken from the shared
            // configuration on load.
            sciRet.AuthEndPoint = SingletonSharedData.Instance.Locked_Get(SDString.AuthEndpoint);
            sciRet.ReAuthed = false;

            return sciRet;
        }

        public static async void SaveAuthInfo(SecurityCredInfo sci)
        {
            try
            {
                await SecureStorage.SetAsync("authbearertoken", sci.BearerToken);
                await SecureStorage.SetAsync("authjsonobject", sci.JsonAuthObject);
            }
            catch (Exception ex) // secure storage can fail with a general exception, so fall back to the local database
            {
                SingletonSharedData.Instance.Locked_SetDBValue("authbearertoken", sci.BearerToken);
                SingletonSharedData.Instance.Locked_SetDBValue("authjsonobject", sci.JsonAuthObject);
            }
            // Cleared only after both writes have completed or fallen back to the database.
            sci.ReAuthed = false;
        }
    }
}
