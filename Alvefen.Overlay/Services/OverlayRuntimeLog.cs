using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Alvefen.Overlay.Services
{
    /// <summary>
    /// Low-volume diagnostics for player presence and process proof. Runtime identity
    /// and instance lifetime are always low-volume; live state-change lines are
    /// de-duplicated so background refreshes cannot turn this into spam.
    /// </summary>
    public static class OverlayRuntimeLog
    {
        /// <summary>
        /// A file is rolled only after it passes this size, so disk use stays near two files of
        /// about 5 MB each: the live log plus one ".1" generation.
        /// </summary>
        private const long MaxBytes = 5 * 1024 * 1024;
        /// <summary>
        /// One gate guards both the dedupe map and the file append, so lines from different threads
        /// never interleave.
        /// </summary>
        private static readonly object Gate = new();
        private static readonly Dictionary<string, string> LastByKey = new(StringComparer.Ordinal);

        /// <summary>
        /// Settable so tests can point the log elsewhere; Write needs a path with a directory part.
        /// </summary>
        public static string FilePath { get; set; } = Path.Combine(OverlayEdition.LogsDir, "overlay-runtime.log");

        /// <summary>Records real process boundaries outside the high-volume live-state dedupe.</summary>
        public static void Lifetime(
            string evt,
            string? detail = null,
            [CallerMemberName] string member = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0) =>
            Write($"OVERLAY-LIFETIME {evt}{(string.IsNullOrWhiteSpace(detail) ? "" : " " + detail)} at={Path.GetFileName(file)}:{line} {member} pid={Environment.ProcessId}");

        /// <summary>
        /// Durable, low-volume presence chain for a single Player web-auth attempt.
        /// Always logged (not de-duplicated).
        /// </summary>
        public static void PlayerWebAuth(string state) => Write($"PLAYER-WEB-AUTH state={state}");

        public static void PlayerAuth(string detail) => Write($"PLAYER-AUTH {detail}");

        public static void MiniMapMotion(string detail) => Write($"MINIMAP-MOTION {detail}");

        public static void ServerLive(string detail) => Write($"LIVE-SERVER {detail}");

        public static void LiveVital(string detail) => Write($"LIVE-VITAL {detail}");

        public static void LiveGate(string detail) => Write($"LIVE-GATE {detail}");

        public static void LiveSourceSwitch(string detail) => Write($"LIVE SOURCE SWITCH {detail}");

        public static void AdminOpen(string detail) => Write($"ADMIN-OPEN {detail}");

        /// <summary>True only when this key's text changes.</summary>
        public static bool Live(string key, string text)
        {
            lock (Gate)
            {
                // The first text for a key always logs; an identical repeat returns false and
                // writes nothing.
                if (LastByKey.TryGetValue(key, out var previous) && previous == text) return false;
                LastByKey[key] = text;
            }
            // Write runs after the lock is released, so concurrent Live calls can append their
            // lines in a different order than they updated the map.
            Write($"OVERLAY-LIVE {key}: {text}");
            return true;
        }

        public static void ResetForTests()
        {
            lock (Gate) LastByKey.Clear();
        }

        private static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    // Recreated on every write so a deleted logs folder does not silence
                    // diagnostics.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    var info = new FileInfo(FilePath);
                    // overwrite replaces the previous ".1", so older history is dropped rather
                    // than accumulated.
                    if (info.Exists && info.Length > MaxBytes)
                        File.Move(FilePath, FilePath + ".1", overwrite: true);
                    File.AppendAllText(FilePath,
                        $"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z] {message}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // Diagnostics must never affect the overlay itself.
            }
        }
    }
}
