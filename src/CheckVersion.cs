/*
 * Checks whether the installed plugin is older than the version published by a GraphQL endpoint,
 * and warns the user if it is. Run posts a getVersion query and reads the reply into
 * VersionResponse. GetVersion picks the "available_version" entry from that reply, and
 * IsVersionOlder compares it with the plugin's own version from GetCurrentVersion. An older
 * installation brings up a message dialog, while a failed request only writes to the Rhino command
 * line. The small classes at the end describe the JSON shapes of the request and the reply.
 */
using System;
using System.Collections.Generic;

using RestSharp;
using Newtonsoft.Json;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Collections;

namespace AlvoZo
{
    class VersionCheck
    {
        public VersionCheck()
        {
            return;
        }

        public static void Run()
        {
            // インターネット接続チェック
            if(System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() == false) return;

            // Allows TLS 1.0, 1.1 and 1.2 for the HTTPS call below; ServicePointManager is
            // process-wide, so this also applies to other connections made in the host.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            GQLQuery gqlQuery = new GQLQuery();
            gqlQuery.query = @"
                query GetVersion {
                    getVersion {
                        key
                        value
                    }
                }";
            // Serializes to {"query": ..., "variables": ...}, the body shape of a GraphQL POST;
            // variables is left unset.
            string jsonBodyStr = JsonConvert.SerializeObject(gqlQuery);

            var client = new RestClient("https://YOUR_APPSYNC_API_ID.appsync-api.ap-northeast-1.amazonaws.com/graphql");
            var request = new RestRequest(Method.POST);
            request.AddHeader("x-api-key", "YOUR_APPSYNC_API_KEY");
            request.AddHeader("Content-Type", "application/json");
            request.RequestFormat = DataFormat.Json;
            request.AddJsonBody(jsonBodyStr);

            // Execute is synchronous, so Run blocks until the reply arrives or the request fails.
            IRestResponse response = client.Execute(request);

            // 通信成功の場合
            if(response.IsSuccessful)
            {
                VersionResponse versionResponse = JsonConvert.DeserializeObject<VersionResponse>(response.Content);
                // The warning depends on the "available_version" entry, not "latest_version".
                string versionStr = GetVersion(versionResponse.data.getVersion, VersionType.AVAILABLE);
                bool isOlder = IsVersionOlder(versionStr);
                
                if(isOlder == true)
                {
                    string message = "プラグインのバージョンが古くなっています。EMARFウェブサイト(https://downloads.example/download)から最新のプラグインをダウンロードしてください。"
                                    + System.Environment.NewLine
                                    + "インストールされているプラグインのバージョン：" + GetCurrentVersion() + System.Environment.NewLine
                                    + "利用可能なプラグインのバージョン：" + versionStr;
                    Rhino.UI.Dialogs.ShowMessage(message, "プラグインをアップデートしてください。");
                }
            }
            else
            {
                RhinoApp.WriteLine("Version check failed.");
                RhinoApp.WriteLine(response.ErrorMessage);
            }
        }

        public enum AppType
        {
            RHINO = 0,
            AUTOCAD = 1,
            VECTORWORKS = 2,
            ILLUSTRATOR = 3,
        }

        public enum VersionType
        {
            LATEST = 0,
            AVAILABLE = 1,
        }

        public static string GetCurrentVersion()
        {
            // Keeps only the first three dot-separated parts, so "2.1.0.1234" becomes "2.1.0"; a
            // version with fewer than three parts throws here.
            string[] versionSplitted = TalvidorToolsPlugin.Instance.Version.Split('.');
            return versionSplitted[0] + "." + versionSplitted[1] + "." + versionSplitted[2];
        }

        /// <summary>
        /// Compares part by part as integers, so 1.4.0 against 1.10.0 stops at the second part (4
        /// &lt; 10) and returns true, where a string comparison would not; the first differing part
        /// decides.
        /// </summary>
        public static bool IsVersionOlder(string compVersion)
        {
            string[] currentVersion = GetCurrentVersion().Split('.');
            string[] compareVersion = compVersion.Split('.');
            for(int i = 0; i < compareVersion.Length && i < currentVersion.Length; ++i)
            {
                if(Convert.ToInt32(currentVersion[i]) > Convert.ToInt32(compareVersion[i])) return false;
                if(Convert.ToInt32(currentVersion[i]) < Convert.ToInt32(compareVersion[i])) return true;
            }

            if(compVersion == GetCurrentVersion()) return false;

            return true;
        }


        /// <summary>
        /// Returns the rhinoceros field from the entry whose key matches the requested type, or an
        /// empty string when no entry matches.
        /// </summary>
        public static string GetVersion(List<VersionValue> versionValues, VersionType versionType)
        {
            string returnStr = "";
            string versionTypeStr = "";
            switch(versionType)
            {
                case VersionType.LATEST:
                {
                    versionTypeStr = "latest_version";
                    break;
                }
                case VersionType.AVAILABLE:
                {
                    versionTypeStr = "available_version";
                    break;
                }
                default: break;
            }

            // Every entry is scanned without breaking, so if a key repeats, the last match wins.
            foreach(var item in versionValues)
            {
                if(item.key == versionTypeStr)
                {
                    // Each value is itself a JSON string, holding one version per application, and
                    // it is parsed a second time here.
                    VersionApp versionApp = JsonConvert.DeserializeObject<VersionApp>(item.value);
                    returnStr = versionApp.rhinoceros;
                }
            }

            return returnStr;
        }
    }
    

    /// <summary>
    /// Carries no properties; the query sends no variables.
    /// </summary>
    public class GQLVariables
    {
        public GQLVariables() { }
    }

    public class GQLQuery
    {
        public string query { get; set; }
        public GQLVariables variables { get; set; }

        public GQLQuery() { }
    }

    public class VersionResponse
    {
        public VersionData data { get; set; }

        public VersionResponse() { }
    }

    public class VersionData
    {
        public List<VersionValue> getVersion { get; set; }

        public VersionData() { }
    }

    public class VersionValue
    {
        public string key { get; set; }
        public string value { get; set; }

        public VersionValue() { }
    }

    /// <summary>
    /// Has one field for each AppType member, but only rhinoceros is read in this code.
    /// </summary>
    public class VersionApp
    {
        public string rhinoceros { get; set; }
        public string autocad { get; set; }
        public string vectorworks { get; set; }
        public string illustrator { get; set; }

        public VersionApp() { }
    }
}
