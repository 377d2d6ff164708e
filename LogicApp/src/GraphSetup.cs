/*
 * Holds a graph view's zoom level, pan, window width and time bounds t0 and t1. It writes and
 * reads these five values by name through the ISerializable pattern.
 */
using System;
using System.Runtime.Serialization;

namespace Logic
{
    [Serializable]

    public class GraphSetup : ISerializable
    {
        public int zoomLevel;
        public double pan;
        public double windowWidth;
        public double t0;
        public double t1;

        public GraphSetup(int _zoomLevel, double _pan, double _windowWidth, double _t0, double _t1)
        {
            zoomLevel = _zoomLevel;
            pan = _pan;
            windowWidth = _windowWidth;
            t0 = _t0;
            t1 = _t1;
        }

        public GraphSetup(SerializationInfo info, StreamingContext context)
        {
            zoomLevel = (int)info.GetValue("zoomLevel", typeof(int));
            pan = (double)info.GetValue("pan", typeof(double));
            windowWidth = (double)info.GetValue("windowWidth", typeof(double));
            // t0 is read from key "t1" and t1 from key "t2", matching GetObjectData; renaming a
            // key on only one side would break loading of stored data.
            t0 = (double)info.GetValue("t1", typeof(double));
            t1 = (double)info.GetValue("t2", typeof(double));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("zoomLevel", zoomLevel);
            info.AddValue("pan", pan);
            info.AddValue("windowWidth", windowWidth);
            info.AddValue("t1", t0);
            info.AddValue("t2", t1);
        }
    }
}
