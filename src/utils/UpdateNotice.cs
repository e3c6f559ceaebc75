/*
 * Decides whether to show an update notice by comparing dotted version strings, and fetches the
 * advertised version from a configured address. Versions are normalised so a missing build or
 * revision counts as zero. If either string fails to parse, IsNewer and IsSkipped return false.
 * ShouldNotify requires the candidate to be newer than the current version and not skipped, then
 * notifies once per version per day.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VelleTix.utils
{
    internal static class UpdateNotice
    {
        internal const string VersionUrl = "https://updates.example/update.json";
        internal const string DownloadPage = "https://updates.example/";
        private static Version Normalize(Version v){return new Version(v.Major,v.Minor,Math.Max(v.Build,0),Math.Max(v.Revision,0));}
        internal static bool IsNewer(string candidate,string current)
        {
            Version a,b;if(!Version.TryParse(candidate,out a)||!Version.TryParse(current,out b))return false;
            return Normalize(a).CompareTo(Normalize(b))>0;
        }
        internal static bool IsSkipped(string candidate,string skipped)
        {
            Version a,b;if(!Version.TryParse(candidate,out a)||!Version.TryParse(skipped,out b))return false;
            // Skipping a version also hides every older or equal candidate: with 2.0 skipped, 1.9
            // and 2.0 are hidden and 2.1 is not.
            return Normalize(a).CompareTo(Normalize(b))<=0;
        }
        internal static bool ShouldNotify(string candidate,string current,string skipped,string lastVersion,string lastDate,string today)
        {
            if(!IsNewer(candidate,current)||IsSkipped(candidate,skipped))return false;
            // A notice repeats when the candidate differs from the last notified version, or
            // lastDate differs from today as an exact ordinal string. An unparsable lastVersion
            // counts as different.
            Version a,b;return !(Version.TryParse(candidate,out a)&&Version.TryParse(lastVersion,out b)&&Normalize(a).Equals(Normalize(b)))||!string.Equals(lastDate,today,StringComparison.Ordinal);
        }
        internal static async Task<string> FetchVersionAsync()
        {
            // The request times out after 10 seconds, and a body over 16 KB makes the read throw.
            using(var client=new HttpClient{Timeout=TimeSpan.FromSeconds(10),MaxResponseContentBufferSize=16*1024})
            using(var response=await client.GetAsync(InitConfig.GetConfigValue("updateUrl")).ConfigureAwait(false))
            {response.EnsureSuccessStatusCode();return ParseVersion(await response.Content.ReadAsStringAsync().ConfigureAwait(false));}
        }
        internal static string ParseVersion(string body)
        {
            JObject data=JObject.Parse(body);
            // A numeric JSON version or a missing key is rejected. JObject.Parse itself throws
            // when the body is not a JSON object.
            if(data["version"]==null||data["version"].Type!=JTokenType.String)throw new FormatException("版本信息无效。");
            string version=(string)data["version"];
            Version parsed;
            if(string.IsNullOrEmpty(version)||version.Length>32||!Version.TryParse(version,out parsed))
                throw new FormatException("版本信息无效。");
            // The original string is returned, not a normalised form.
            return version;
        }
    }
}
