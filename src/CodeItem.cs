/*
 * Holds the data shapes for items, rounds, the session and settings, plus Store, which keeps them
 * as JSON files in the user's application data folder and appends each item to a CSV log in the
 * Documents folder. Reads return null for a missing or unreadable file, and writes swallow errors.
 * The session token is encrypted with Windows data protection for the current user before it is
 * written and decrypted on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Kodolvaso
{
    public class CodeItem
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string NodeId { get; set; }
        public string User { get; set; }
        public string Ts { get; set; }
        public bool Copied { get; set; }
    }

    /// <summary>
    /// A round ties the last seen id and its items to one server address. LoadRound ignores a round
    /// saved for another address.
    /// </summary>
    public class RoundData
    {
        public string Server { get; set; }
        public long LastId { get; set; }
        public List<CodeItem> Items { get; set; }
    }

    public class SessionData
    {
        public string Server { get; set; }
        public string Username { get; set; }
        public string Token { get; set; }
    }

    public class SettingsData
    {
        public bool SortByTime { get; set; }
    }

    /// <summary>
    /// Thrown by Api.Send on a 401 from any path other than login.
    /// </summary>
    internal class UnauthorizedException : Exception { }

    // Helyi fájlok a felhasználó profilmappájában.
    internal static class Store
    {
        public const string DefaultServer = "https://ocr.scanserver.example";

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static readonly string DataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Kodolvaso");
        private static string SessionFile { get { return Path.Combine(DataDir, "belepes.json"); } }
        private static string RoundFile { get { return Path.Combine(DataDir, "kor.json"); } }
        private static string SettingsFile { get { return Path.Combine(DataDir, "beallitasok.json"); } }

        // Napló: a felhasználó Dokumentumok mappájában.
        public static readonly string LogDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Kodolvaso");
        public static readonly string LogFile = Path.Combine(LogDir, "kodolvaso-naplo.csv");

        /// <summary>
        /// Any read or parse failure returns null, so callers treat a corrupt file the same as a
        /// missing one.
        /// </summary>
        private static T Read<T>(string file) where T : class
        {
            try { return File.Exists(file) ? Json.Deserialize<T>(File.ReadAllText(file, Encoding.UTF8)) : null; }
            catch { return null; }
        }

        private static void Write(string file, object data)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // Written as UTF-8 without a byte order mark, replacing any earlier content.
                File.WriteAllText(file, Json.Serialize(data), new UTF8Encoding(false));
            }
            catch { }
        }

        public static SessionData LoadSession()
        {
            var d = Read<SessionData>(SessionFile);
            // A session without a token counts as absent.
            if (d == null || string.IsNullOrEmpty(d.Token)) return null;
            // The stored token is Base64 of bytes protected for the current user. If decoding or
            // decryption fails, for example under another user account, the session is treated as
            // absent.
            try { d.Token = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(d.Token), null, DataProtectionScope.CurrentUser)); }
            catch { return null; }
            return d;
        }

        public static void SaveSession(SessionData s)
        {
            string protectedToken;
            try { protectedToken = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s.Token), null, DataProtectionScope.CurrentUser)); }
            catch { return; }
            // Writes a copy, so the caller's SessionData keeps the plain token. If protection
            // fails, nothing is saved.
            Write(SessionFile, new SessionData { Server = s.Server, Username = s.Username, Token = protectedToken });
        }

        public static void DeleteSession()
        {
            try { File.Delete(SessionFile); } catch { }
        }

        public static RoundData LoadRound(string server)
        {
            var d = Read<RoundData>(RoundFile);
            // The server comparison is an exact string match, so the same host written differently
            // counts as another server.
            if (d == null || d.Server != server) return null;
            if (d.Items == null) d.Items = new List<CodeItem>();
            return d;
        }

        public static void SaveRound(RoundData r) { Write(RoundFile, r); }

        /// <summary>
        /// A missing settings file yields defaults, so SortByTime is false.
        /// </summary>
        public static SettingsData LoadSettings() { return Read<SettingsData>(SettingsFile) ?? new SettingsData(); }
        public static void SaveSettings(SettingsData s) { Write(SettingsFile, s); }

        // Napló: minden beolvasás külön sorként.
        public static void Log(CodeItem i)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                // The header is written once with a byte order mark so readers detect UTF-8. Later
                // appends omit the mark so none appears mid-file.
                if (!File.Exists(LogFile))
                    File.WriteAllText(LogFile, "Idő;Beolvasó;NODEID;Kód\r\n", new UTF8Encoding(true));
                // Quotes each field and doubles inner quotes, so ab"c becomes "ab""c" and null
                // becomes "". Fields are separated by semicolons.
                Func<string, string> q = v => "\"" + (v ?? string.Empty).Replace("\"", "\"\"") + "\"";
                // The time column is the local time of logging, not the item's Ts.
                var line = q(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + ";" + q(i.User) + ";" + q(i.NodeId) + ";" + q(i.Code);
                File.AppendAllText(LogFile, line + "\r\n", new UTF8Encoding(false));
            }
            catch { /* a napló nem állíthatja meg az olvasást */ }
        }
    }
}
