/*
 * Serializable bundle of a session file's path and bytes, together with the paths and bytes of
 * analyzer files. Custom serialization lets data written without the analyzer entries still load.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Logic
{
    // for storing binaries for analyzer and session files

    [Serializable()]
    public class SessionFiles : ISerializable
    {
        /// <summary>
        /// Stores the references passed in; the lists are not copied.
        /// </summary>
        public SessionFiles( string _sessionFilePath, byte[] _sessionFileData, List<string> _analyzerFilePaths, List<byte[]> _analyzerFileData )
        {
            this.sessionFilePath = _sessionFilePath;
            this.sessionFileData = _sessionFileData;
            this.analyzerFilePaths = _analyzerFilePaths;
            this.analyzerFileData = _analyzerFileData;
        }

        #region Serialization stuff
        /// <summary>
        /// Missing entries make GetValue throw. If either analyzer entry fails, both lists are
        /// reset to empty, so neither is null after loading.
        /// </summary>
        public SessionFiles( SerializationInfo info, StreamingContext context )
        {
            this.sessionFilePath = (string)info.GetValue( "sessionFilePath", typeof( string ) );
            this.sessionFileData = (byte[])info.GetValue( "sessionFileData", typeof( byte[] ) );

            // added in binary 1.0.15
            try
            {
                this.analyzerFilePaths = (List<string>)info.GetValue( "analyzerFilePaths", typeof( List<string> ) );
                this.analyzerFileData = (List<byte[]>)info.GetValue( "analyzerFileData", typeof( List<byte[]> ) );
            }
            catch
            {
                this.analyzerFilePaths = new List<string>();
                this.analyzerFileData = new List<byte[]>();
            }
        }

        /// <summary>
        /// These entry names must match the ones read back in the deserializing constructor.
        /// </summary>
        public void GetObjectData( SerializationInfo info, StreamingContext context )
        {
            info.AddValue( "sessionFilePath", this.sessionFilePath );
            info.AddValue( "sessionFileData", this.sessionFileData );

            // added in binary 1.0.15
            info.AddValue( "analyzerFilePaths", this.analyzerFilePaths );
            info.AddValue( "analyzerFileData", this.analyzerFileData );
        }

        #endregion

        public string sessionFilePath;
        public byte[] sessionFileData;
        public List<string> analyzerFilePaths;
        public List<byte[]> analyzerFileData;
    }
}
