// Stand-in for AutoCAD 2023's managed API (Autodesk.AutoCAD.Runtime): AutoCAD, the host, can't run here.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public class Exception : System.Exception
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }

    public abstract class RXObject
    {
        /// <summary>
        /// Gives a new RXClass per call, where AutoCAD returns the one registered class object for
        /// the type.
        /// </summary>
        public static RXClass GetClass(Type type) => new RXClass(type);
    }

    public class RXClass
    {
        private static readonly Dictionary<Type, string> dxfNames = new Dictionary<Type, string>
        {
            { typeof(BlockReference), "INSERT" },
            { typeof(Polyline), "LWPOLYLINE" },
            { typeof(AttributeDefinition), "ATTDEF" },
            { typeof(AttributeReference), "ATTRIB" },
            { typeof(BlockTableRecord), "BLOCK_RECORD" },
        };

        private readonly Type type;

        internal RXClass(Type type)
        {
            this.type = type;
        }

        public string DxfName => dxfNames[type];

        public bool IsDerivedFrom(RXClass other) => other.type.IsAssignableFrom(type);
    }
}
