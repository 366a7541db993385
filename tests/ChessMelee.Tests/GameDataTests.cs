/*
 * Checks the order in which JsonMgr.LoadData looks for MusicData: persistent data first, then
 * streaming assets, then built-in defaults. It points EngineHost's two data paths at fresh
 * temporary folders and adds one file to each in turn. Each test instance gets its own folders,
 * and Dispose puts the previous paths back and deletes the folders.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace ChessMelee.Tests
{
    public class GameDataTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ChessMeleeGameData_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the paths in force
        /// before the constructor replaces them.
        /// </summary>
        private readonly string previousPersistent = EngineHost.PersistentDataPath;
        private readonly string previousStreaming = EngineHost.StreamingAssetsPath;
        private readonly string persistentFile;
        private readonly string streamingFile;

        public GameDataTests()
        {
            EngineHost.PersistentDataPath = Directory.CreateDirectory(Path.Combine(root, "persistent")).FullName;
            EngineHost.StreamingAssetsPath = Directory.CreateDirectory(Path.Combine(root, "streaming")).FullName;
            persistentFile = Path.Combine(EngineHost.PersistentDataPath, "MusicData.json");
            streamingFile = Path.Combine(EngineHost.StreamingAssetsPath, "MusicData.json");
        }

        public void Dispose()
        {
            EngineHost.PersistentDataPath = previousPersistent;
            EngineHost.StreamingAssetsPath = previousStreaming;
            Directory.Delete(root, true);
        }

        [Fact]
        public void LoadDataPrefersSavedDataThenStreamingAssetsThenDefaults()
        {
            MusicData defaults = JsonMgr.Instance.LoadData<MusicData>("MusicData", JsonType.LitJson);
            Assert.True(defaults.isMusicOn);
            Assert.Equal(0.5f, defaults.musicVolume);

            // Only the streaming-assets file exists here, so its values (false, 0.25) replace the
            // defaults.
            File.WriteAllText(streamingFile, "{\"isMusicOn\":false,\"musicVolume\":0.25}");
            MusicData shipped = JsonMgr.Instance.LoadData<MusicData>("MusicData", JsonType.LitJson);
            Assert.False(shipped.isMusicOn);
            Assert.Equal(0.25f, shipped.musicVolume);

            // The streaming file is still in place, so reading 0.75 shows that the persistent file
            // wins over it.
            File.WriteAllText(persistentFile, "{\"isMusicOn\":true,\"musicVolume\":0.75}");
            MusicData saved = JsonMgr.Instance.LoadData<MusicData>("MusicData", JsonType.LitJson);
            Assert.True(saved.isMusicOn);
            Assert.Equal(0.75f, saved.musicVolume);
        }

    }
}
