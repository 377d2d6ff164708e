using System;
using System.Windows.Forms;
using System.IO;

namespace Logic
{
    public class MultiAppManager
    {
        public bool ReadOnly { get { return readOnly; } }
        public string Path { get { return path; } }

        bool readOnly;
        string path;

        /// <summary>
        /// A read-only instance gets its own fresh folder under the user data path so it doesn't
        /// share files with others; otherwise the shared folder is used.
        /// </summary>
        public MultiAppManager(bool _readOnly)
        {
            readOnly = _readOnly;
            path = Application.UserAppDataPath + "\\";
            if (readOnly)
            {
                string guid = Guid.NewGuid().ToString();
                path += guid + "\\";
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// The folder is removed only at finalization, whose timing the garbage collector decides.
        /// A folder that is gone or still in use then is left, as an exception here would end the
        /// process.
        /// </summary>
        ~MultiAppManager()
        {
            if (readOnly)
            {
                try
                {
                    Directory.Delete(path, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
