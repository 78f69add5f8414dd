/*
 * Keeps the enrolled device credentials, a transfer still awaiting its outcome, the queue of
 * undelivered logs and the preferences as JSON text, each under its own key and file name. The
 * public load, save and clear methods convert through MM2FriendJson and pass everything to Read,
 * Write and Delete. Those three choose between PlayerPrefs and files under Directory, which is
 * resolved once from the launch arguments. Storage failures are logged and returned as null or
 * false rather than thrown. Files are written through a temporary sibling and restricted to their
 * owner with chmod.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Moonmail2 {
/// <summary>
/// Data that must not be lost with the app bundle: the enrolled identity, logs the
/// device has not delivered, preferences made between launches, and a transfer we
/// are still waiting to learn the outcome of.
/// </summary>
public static class MM2FriendStore {
    /// <summary>
    /// An explicit profile directory, passed on the command line either as a
    /// separate argument or after an equals sign.
    /// </summary>
    public const string ProfileArgument = "--mm2-friend-profile";

    /// <summary>
    /// Cached result of the argument scan; it stays null when no usable profile was named.
    /// </summary>
    private static string profile;
    /// <summary>
    /// Set before scanning, so the arguments are read only once per process, even when the result
    /// is null.
    /// </summary>
    private static bool profileResolved;

    public static string ExplicitProfile {
        get {
            if (profileResolved) return profile;
            profileResolved = true;
            string[] args = MM2LaunchArgs.All;
            // Every argument is checked, so the last match wins: "--mm2-friend-profile a
            // --mm2-friend-profile=b" gives b. A bare flag with nothing after it is ignored.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == ProfileArgument && i + 1 < args.Length) profile = args[i + 1];
                else if (args[i] != null && args[i].StartsWith(ProfileArgument + "=", StringComparison.Ordinal))
                    profile = args[i].Substring(ProfileArgument.Length + 1);
            }
            // An empty value becomes null, so Directory falls back to the default location.
            if (!string.IsNullOrEmpty(profile)) {
                // A relative profile would otherwise move with the working directory.
                try { profile = Path.GetFullPath(profile); } catch (Exception) { profile = null; }
            }
            else profile = null;
            return profile;
        }
    }

    /// <summary>
    /// Without a profile, data goes to a "MoonMailFriend" folder under Unity's persistent data
    /// path.
    /// </summary>
    public static string Directory =>
        ExplicitProfile ?? Path.Combine(UnityEngine.Application.persistentDataPath, "MoonMailFriend");

    /// <summary>
    /// What this process reads and writes through. Once a profile is named, the
    /// credential, transfer, journal and prefs all live under that profile's
    /// directory.
    /// </summary>
    public static string Describe {
        // Both backing properties are false here, so the result is either the profile path or
        // "file".
        get {
            if (ExplicitProfile != null) return "profile " + ExplicitProfile;
            if (KeychainBacked) return "keychain";
            return WebBacked ? "playerprefs" : "file";
        }
    }

    private const string CredentialKey = "moonmail.friend.credentials";
    private const string JournalKey = "moonmail.friend.journal";
    private const string PrefsKey = "moonmail.friend.prefs";

    // --- credentials ------------------------------------------------------

    public struct Credentials {
        public string DeviceId, Token, Callsign, Base;
        /// <summary>
        /// Only the device id and token decide validity; callsign and base may be empty.
        /// </summary>
        public bool Valid => !string.IsNullOrEmpty(DeviceId) && !string.IsNullOrEmpty(Token);
    }

    private static bool KeychainBacked => false;

    private static bool WebBacked => false;

    public static Credentials LoadCredentials() {
        Dictionary<string, object> o = MM2FriendJson.Object(Read(CredentialKey, "device.json", true));
        // Missing or unreadable data gives a default struct, whose Valid is false.
        if (o == null) return new Credentials();
        return new Credentials {
            DeviceId = MM2FriendJson.Str(o, "deviceId", ""),
            Token = MM2FriendJson.Str(o, "token", ""),
            Callsign = MM2FriendJson.Str(o, "callsign", ""),
            Base = MM2FriendJson.Str(o, "base", "")
        };
    }

    public static bool SaveCredentials(Credentials c) {
        // A null callsign or base is stored as "", and savedAt records the save time in
        // milliseconds.
        Dictionary<string, object> o = new Dictionary<string, object> {
            { "deviceId", c.DeviceId }, { "token", c.Token },
            { "callsign", c.Callsign ?? "" }, { "base", c.Base ?? "" },
            { "savedAt", MM2FriendTime.NowMs }
        };
        return Write(CredentialKey, "device.json", MM2FriendJson.Write(o), true);
    }

    public static void ClearCredentials() => Delete(CredentialKey, "device.json", true);

    // --- a transfer we are still owed an answer about ---------------------

    public static Dictionary<string, object> LoadPendingTransfer() =>
        MM2FriendJson.Object(Read(TransferKey, "transfer.json", true));

    /// <summary>
    /// Returns Write's result, so false means the record did not reach storage.
    /// </summary>
    public static bool SavePendingTransfer(Dictionary<string, object> pending) =>
        Write(TransferKey, "transfer.json", MM2FriendJson.Write(pending), true);

    public static void ClearPendingTransfer() => Delete(TransferKey, "transfer.json", true);

    private const string TransferKey = "moonmail.friend.transfer";

    // --- queued logs ------------------------------------------------------

    public static Dictionary<string, object> LoadJournal() =>
        MM2FriendJson.Object(Read(JournalKey, "journal.json", false)) ?? new Dictionary<string, object>();

    /// <summary>
    /// An empty or null journal removes the stored one instead of writing "{}", and LoadJournal
    /// then returns a new empty dictionary.
    /// </summary>
    public static bool SaveJournal(Dictionary<string, object> journal) {
        if (journal == null || journal.Count == 0) {
            Delete(JournalKey, "journal.json", false);
            return true;
        }
        return Write(JournalKey, "journal.json", MM2FriendJson.Write(journal), false);
    }

    // --- preferences ------------------------------------------------------

    public static Dictionary<string, object> LoadPrefs() =>
        MM2FriendJson.Object(Read(PrefsKey, "prefs.json", false)) ?? new Dictionary<string, object>();

    /// <summary>
    /// A null argument is stored as an empty object, and Write's result is discarded.
    /// </summary>
    public static void SavePrefs(Dictionary<string, object> prefs) =>
        Write(PrefsKey, "prefs.json", MM2FriendJson.Write(prefs ?? new Dictionary<string, object>()), false);

    // --- transport --------------------------------------------------------

    private static string Read(string key, string file, bool secret) {
        // Any exception is logged by type name only and turns into null, so a failed read looks
        // the same as absent data.
        try {
            // PlayerPrefs is used only when web-backed with no explicit profile; a named profile
            // always uses files.
            if (WebBacked && ExplicitProfile == null)
                return UnityEngine.PlayerPrefs.GetString(key, null);
            string path = Path.Combine(Directory, file);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        } catch (Exception e) { UnityEngine.Debug.LogWarning("MM2_FRIEND_STORE read " + file + ": " + e.GetType().Name); return null; }
    }

    private static bool Write(string key, string file, string text, bool secret) {
        try {
            if (WebBacked && ExplicitProfile == null) {
                UnityEngine.PlayerPrefs.SetString(key, text);
                UnityEngine.PlayerPrefs.Save();
                return true;
            }
            string dir = Directory;
            // The folder is created and restricted before any file is placed in it.
            System.IO.Directory.CreateDirectory(dir);
            OwnerOnly(dir, true);
            string path = Path.Combine(dir, file);
            // Write the complete sibling first, then move it into place.
            string pending = path + ".tmp";
            // Creates or truncates an empty temporary file so its mode is tightened before any
            // text is written into it.
            using (FileStream created = new FileStream(pending, FileMode.Create,
                FileAccess.Write, FileShare.None)) { }
            OwnerOnly(pending, false);
            File.WriteAllText(pending, text);
            // An existing file is replaced in one step, so a crash never leaves neither file.
            if (File.Exists(path)) File.Replace(pending, path, null);
            else File.Move(pending, path);
            // Applied again to the final path after the move.
            OwnerOnly(path, false);
            // Any failure above is logged and reported as false; a leftover .tmp file is truncated
            // by the next write.
            return true;
        } catch (Exception e) { UnityEngine.Debug.LogWarning("MM2_FRIEND_STORE write " + file + ": " + e.GetType().Name); return false; }
    }

    private static void Delete(string key, string file, bool secret) {
        try {
            if (WebBacked && ExplicitProfile == null) {
                UnityEngine.PlayerPrefs.DeleteKey(key);
                UnityEngine.PlayerPrefs.Save();
                return;
            }
            string path = Path.Combine(Directory, file);
            // A file that is already gone is not an error.
            if (File.Exists(path)) File.Delete(path);
        } catch (Exception e) { UnityEngine.Debug.LogWarning("MM2_FRIEND_STORE delete " + file + ": " + e.GetType().Name); }
    }

    /// <summary>
    /// Binds chmod from the Apple system library, so the call only resolves where that library
    /// exists.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "chmod", SetLastError = true)]
    private static extern int posix_chmod(string path, uint mode);

    /// <summary>
    /// True only when chmod returns 0. 0x1C0 is octal 0700 for the folder, and 0x180 is 0600 for a
    /// file.
    /// </summary>
    public static bool OwnerOnly(string path, bool directory) {
        try {
            // Others get nothing: 0700 for the profile, 0600 for each object.
            return posix_chmod(path, directory ? (uint)0x1C0 : (uint)0x180) == 0;
        } catch (Exception e) when (
            e is DllNotFoundException || e is EntryPointNotFoundException) {
            // Where the library or entry point cannot be loaded, the result is false and the
            // callers carry on without the mode change.
            return false;
        }
    }
}
}
