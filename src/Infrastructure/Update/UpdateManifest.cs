using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SyveTix.Infrastructure.Localization;

namespace SyveTix.Infrastructure.Update
{
    /// <summary>
    /// What update.json looks like, e.g.
    /// {
    ///   "version": "1.2.4.0",
    ///   "releaseDate": "2026-05-02",
    ///   "url": "https://updates.example/dl/Setup-1.2.4.exe",
    ///   "sha256": "…64 hex…",
    ///   "size": 12345678,
    ///   "mandatory": false,
    ///   "notes": { "fr": "…", "en": "…" }
    /// }
    ///
    /// DataContractJsonSerializer rather than Newtonsoft.Json: the product ships no
    /// third-party runtime dependency and System.Runtime.Serialization is already in the
    /// .NET Framework.
    /// </summary>
    [DataContract]
    public sealed class UpdateManifest
    {
        /// <summary>
        /// These names must match the JSON keys exactly. A missing key leaves null, false or 0.
        /// </summary>
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "releaseDate")] public string ReleaseDate { get; set; }
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        /// <summary>
        /// Used only as the progress total when the download response carries no Content-Length.
        /// </summary>
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "mandatory")] public bool Mandatory { get; set; }
        [DataMember(Name = "notes")] public UpdateNotes Notes { get; set; }

        /// <summary>The notes for the UI language, falling back to whichever one is present.</summary>
        public string LocalizedNotes
        {
            get
            {
                if (Notes == null)
                {
                    return string.Empty;
                }
                // A French UI reads Fr, any other language reads En. If the chosen note is blank,
                // En is used, then Fr.
                string n = Loc.Instance.IsFrench ? Notes.Fr : Notes.En;
                if (string.IsNullOrWhiteSpace(n))
                {
                    n = Notes.En ?? Notes.Fr;
                }
                return (n ?? string.Empty).Replace("\n", "\n").Trim();
            }
        }

        public System.Version ParsedVersion
        {
            get
            {
                System.Version v;
                // Null when Version does not parse. Validate rejects that case, so Parse never
                // returns a manifest whose ParsedVersion is null.
                return System.Version.TryParse(Version, out v) ? v : null;
            }
        }

        public static UpdateManifest Parse(byte[] utf8Json)
        {
            if (utf8Json == null || utf8Json.Length == 0)
            {
                throw new FormatException("empty manifest");
            }
            // Tolerate a UTF-8 BOM: plenty of hosts helpfully add one.
            int start = 0;
            // Skips the three-byte UTF-8 byte order mark so the serializer starts at the JSON
            // text.
            if (utf8Json.Length >= 3 && utf8Json[0] == 0xEF && utf8Json[1] == 0xBB && utf8Json[2] == 0xBF)
            {
                start = 3;
            }

            using (MemoryStream ms = new MemoryStream(utf8Json, start, utf8Json.Length - start))
            {
                // Malformed JSON throws from ReadObject. CheckAsync maps any exception from Parse
                // to BadManifest.
                UpdateManifest m = new DataContractJsonSerializer(typeof(UpdateManifest))
                    .ReadObject(ms) as UpdateManifest;
                if (m == null)
                {
                    throw new FormatException("manifest did not deserialise");
                }
                m.Validate();
                return m;
            }
        }

        private void Validate()
        {
            if (ParsedVersion == null)
            {
                throw new FormatException("manifest version is not a version number: " + Version);
            }
            Uri u;
            if (!Uri.TryCreate(Url, UriKind.Absolute, out u))
            {
                throw new FormatException("manifest url is not absolute");
            }
            // https is REQUIRED, not preferred. Plain http is allowed for a loopback host
            // only, so a local test server can be used.
            if (u.Scheme != Uri.UriSchemeHttps && !u.IsLoopback)
            {
                throw new FormatException("manifest url must be https");
            }
            // 64 is the hex length of a 32-byte SHA-256 digest. Verify compares it
            // case-insensitively after trimming.
            if (string.IsNullOrWhiteSpace(Sha256) || Sha256.Trim().Length != 64)
            {
                throw new FormatException("manifest sha256 must be 64 hex characters");
            }
        }

        public override string ToString()
        {
            return "UpdateManifest " + Version + " " + Url;
        }
    }

    [DataContract]
    public sealed class UpdateNotes
    {
        [DataMember(Name = "fr")] public string Fr { get; set; }
        [DataMember(Name = "en")] public string En { get; set; }
    }
}
