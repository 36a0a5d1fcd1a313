/*
 * Turns JSON text, or an already parsed JToken, into an AlertV1 by reading the alert's version
 * first and upgrading alerts written under another version.
 */
using SYREVIA.Core.Shared.Models;
using JM5Server.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace SYREVIA.Core.Shared
{
    public static class JMSerializer
    {
        public static SYREVIA.Core.Shared.Models.AlertV1 AlertFrom(string s)
        {
            string json = s;
            JsonTextReader reader = new JsonTextReader(new StringReader(json));
            // Date-like strings stay as plain strings in the token instead of being converted to
            // DateTime.
            reader.DateParseHandling = DateParseHandling.None;

            JToken jtMessage = JToken.Load(reader);
            return AlertFrom(jtMessage);
        }
        public static SYREVIA.Core.Shared.Models.AlertV1 AlertFrom(JToken tkn)
        {
            AlertV1 Result = null;
            AlertBase AB = tkn.ToObject<AlertBase>();
            if (AB.Version == AlertV1._version) {
                Result = tkn.ToObject<AlertV1>();
            }
            else {
                Result = tkn.ToObject<AlertV1>();
                Result.Upgrade(AB.Version);
            }
            return Result;
        }
    }    
}
