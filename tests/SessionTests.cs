/*
 * Writes session files with chosen settings and triggers, and checks that Session and SessionFiles
 * read them back. MakeSessionFolder serializes a LogicSettings and then a SimpleTrigger into one
 * file in a new temporary folder; AcquisitionEngineTests reuses it. The other tests cover a
 * Save/load round trip and a SessionFiles stream that lacks the analyzer fields.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Logic;
using Xunit;

namespace LogicTests
{
    public class SessionTests
    {
        /// <summary>
        /// A fresh folder holding a session file with these settings. LogicSettings is built by
        /// its deserializing constructor, since its default one needs WPF.
        /// </summary>
        public static string MakeSessionFolder(int sampleRateHz, int preTrigger, int postTrigger, SimpleTrigger trigger)
        {
            // These keys must match the names LogicSettings' deserializing constructor reads.
            SerializationInfo info = new SerializationInfo(typeof(LogicSettings), new FormatterConverter());
            info.AddValue("sampleRateHz", sampleRateHz);
            // The post-trigger count goes under this key. The round-trip test reads it back as
            // SamplesToCollectPostTrigger.
            info.AddValue("samplesToCollectTotal", postTrigger);
            info.AddValue("samplesToCollectPreTrigger", preTrigger);
            // One name per channel bit, eight in all.
            info.AddValue("signalNames", new[] { "a", "b", "c", "d", "e", "f", "g", "h" });
            info.AddValue("windowWidth", 800);
            info.AddValue("windowLeft", 0);
            info.AddValue("windowTop", 0);
            LogicSettings settings = new LogicSettings(info, new StreamingContext());

            // A GUID makes the folder unique per call. The trailing separator lets callers append
            // a file name directly, as the next line does.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            using (Stream s = File.Create(folder + "session.logicsession"))
            {
                BinaryFormatter f = new BinaryFormatter();
                // Settings and trigger go one after the other into one stream, so they must be
                // read back in this order.
                f.Serialize(s, settings);
                f.Serialize(s, trigger);
            }
            return folder;
        }

        [Fact]
        public void SavedSessionComesBackWithItsSettingsAndTrigger()
        {
            string folder = MakeSessionFolder(1000000, 10000, 1000000, new SimpleTrigger());
            Session session = new Session(folder);
            session.logicSettings.SampleRateHz = 12000000;
            session.logicSettings.SamplesToCollectPreTrigger = 100000;
            session.logicSettings.signalNames[2] = "SCL";
            session.trigger.SetBitState(BitState.High, 3, 0);
            session.trigger.SetBitState(BitState.Low, 5, 1);
            session.Save();

            Session loaded = new Session(folder);

            Assert.Equal(12000000, loaded.logicSettings.SampleRateHz);
            Assert.Equal(100000, loaded.logicSettings.SamplesToCollectPreTrigger);
            Assert.Equal(1000000, loaded.logicSettings.SamplesToCollectPostTrigger);
            Assert.Equal("SCL", loaded.logicSettings.signalNames[2]);
            Assert.Equal(BitState.High, loaded.trigger.GetBitState(3, 0));
            Assert.Equal(BitState.Low, loaded.trigger.GetBitState(5, 1));
            // A bit never set stays DontCare. Bit 3 was set only in step 0, so step 1 is
            // unaffected.
            Assert.Equal(BitState.DontCare, loaded.trigger.GetBitState(3, 1));
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Has only the two fields, named as in SessionFiles, so it serializes like a SessionFiles
        /// record without analyzer fields.
        /// </summary>
        [Serializable]
        class OlderSessionFiles
        {
            public string sessionFilePath = "session.logicsession";
            public byte[] sessionFileData = { 1, 2, 3 };
        }

        /// <summary>
        /// Used only for serializing. BindToName writes the record under SessionFiles' assembly and
        /// type name, so the reader takes it as a SessionFiles.
        /// </summary>
        class AsSessionFiles : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName) { return null; }

            public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = typeof(SessionFiles).Assembly.FullName;
                typeName = typeof(SessionFiles).FullName;
            }
        }

        [Fact]
        public void AnOlderSessionFileWithoutAnalyzerFilesOpensWithNone()
        {
            MemoryStream ms = new MemoryStream();
            new BinaryFormatter { Binder = new AsSessionFiles() }.Serialize(ms, new OlderSessionFiles());
            ms.Seek(0, SeekOrigin.Begin);

            BinaryFormatter bFormatIn = new BinaryFormatter();
            // Deserialization goes through AllowedTypesBinder, listing SessionFiles and the list
            // types of its fields.
            bFormatIn.Binder = new AllowedTypesBinder(typeof(SessionFiles), typeof(System.Collections.Generic.List<string>), typeof(System.Collections.Generic.List<byte[]>));
            SessionFiles sessionFiles = (SessionFiles)bFormatIn.Deserialize(ms);

            Assert.Equal(new byte[] { 1, 2, 3 }, sessionFiles.sessionFileData);
            // The analyzer fields missing from the stream come back as empty lists.
            Assert.Empty(sessionFiles.analyzerFilePaths);
            Assert.Empty(sessionFiles.analyzerFileData);
        }
    }
}
