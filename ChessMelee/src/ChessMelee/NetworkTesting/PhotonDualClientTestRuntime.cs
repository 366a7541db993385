/*
 * Reads the running process's command line to switch on a two-client Photon test harness and to
 * fetch its named options, and declares the serializable records the harness exchanges: numbered
 * commands, per-command results with state version and hash before and after, periodic state
 * samples, and a final result that embeds the last sample. The static helpers rescan
 * Environment.GetCommandLineArgs on every call, so nothing is cached and no call order is needed;
 * GetPositiveIntArgument builds on GetArgument.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ChessMelee.NetworkTesting
{
    /// <summary>Command-line switches of the two-client Photon test harness.</summary>
    public static class PhotonDualClientTestRuntime
    {
        /// <summary>
        /// Compared without regard to case against every argument, argument 0 included.
        /// </summary>
        private const string EnableArgument = "-chessMeleePhotonTest";

        /// <summary>
        /// A linear scan on every read; the switch may appear at any position and takes no value
        /// after it.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], EnableArgument, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
        }

        /// <summary>The value after the switch, or the fallback when the switch or value is absent.</summary>
        public static string GetArgument(string name, string fallback)
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists; a name in the last position
            // has no value and falls through to the fallback.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (!string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only the first occurrence of the name is used: if its value is empty or only
                // whitespace, the fallback is returned even when a later occurrence has a value.
                // Example: "-port" followed by "  " gives the fallback.
                string value = args[i + 1] == null ? string.Empty : args[i + 1].Trim();
                return value.Length > 0 ? value : fallback;
            }

            return fallback;
        }

        public static int GetPositiveIntArgument(string name, int fallback)
        {
            // Passes an empty fallback so an absent switch fails the parse. Zero, negatives,
            // non-numeric text and numbers beyond Int32 all yield the fallback; "-count 3" gives
            // 3, "-count 0" gives the fallback.
            return int.TryParse(
                       GetArgument(name, string.Empty),
                       NumberStyles.Integer,
                       CultureInfo.InvariantCulture,
                       out int value) && value > 0
                ? value
                : fallback;
        }

        /// <summary>
        /// An empty path falls back to a folder of that name under persistentDataPath; a relative
        /// path is taken from the working directory.
        /// </summary>
        public static string ResolveOutputPath(string path, string defaultFolderName)
        {
            // Null, empty and whitespace-only paths all take the default folder.
            if (string.IsNullOrWhiteSpace(path))
                return Path.Combine(Application.persistentDataPath, defaultFolderName);
            // Trimmed before resolving, so surrounding spaces do not become part of the path.
            return Path.GetFullPath(path.Trim());
        }
    }

    [Serializable]
    public sealed class PhotonDualClientCommand
    {
        /// <summary>
        /// The result record carries a field of the same name, so a result can be matched to its
        /// command by this number.
        /// </summary>
        public int sequence;
        public string name;
        public string value;
        public int intValue;
    }

    [Serializable]
    public sealed class PhotonDualClientCommandResult
    {
        public int sequence;
        public string role;
        public string scenario;
        public string name;
        public string status;
        public string message;
        public bool sent;
        public bool accepted;
        /// <summary>
        /// Captured on both sides of the command, so a reader can tell from version and hash
        /// whether it changed the shared state.
        /// </summary>
        public long stateVersionBefore;
        public string stateHashBefore;
        public long stateVersionAfter;
        public string stateHashAfter;
        public string writtenUtc;
    }

    [Serializable]
    public sealed class PhotonDualClientState
    {
        public long sampleSequence;
        public string writtenUtc;
        public string role;
        public string scenario;
        public string roomName;
        public bool connected;
        public bool connectedAndReady;
        public bool inRoom;
        public int actorNumber;
        public string userId;
        public int masterActorNumber;
        public bool isMasterClient;
        public int errorCount;
        public int exceptionCount;
        public string lastError;
        public string lastCommand;
        public string lastCommandStatus;
        public int acceptedInputs;
        public int postRecoveryAcceptedInputs;
        public int recoveryCount;
        public string disconnectClassification;
        public int seatVersion;
        public int blackActorNumber;
        public int whiteActorNumber;
        public string blackUserId;
        public string whiteUserId;
        public string matchId;
        public long stateVersion;
        public string stateHash;
        public string randomState;
        public int turnNumber;
        public string currentTeam;
        public string phase;
        public string outcome;
        public int totalPlayerObjectCount;
        public int localOwnedPlayerCount;
        public int photonViewId;
        public int duplicatePhotonViewCount;
        public int activePlayerCount;
        public int inactivePlayerCount;
        public bool recoveringConnection;
        public bool awaitingSnapshot;
        public bool awaitingCommit;
        public bool hasAuthoritativeSnapshot;
        public int inactiveGraceActorNumber;
        public int snapshotReceivedCount;
        public int snapshotIgnoredCount;
        public int staleMatchEventCount;
        public string recoveryState;
        public bool inputAvailable;
        public bool legalInputAvailable;
    }

    [Serializable]
    public sealed class PhotonDualClientFinalResult
    {
        public string status;
        public string role;
        public string scenario;
        public string roomName;
        public string reason;
        public string startedUtc;
        public string writtenUtc;
        public PhotonDualClientState finalState;
    }
}
