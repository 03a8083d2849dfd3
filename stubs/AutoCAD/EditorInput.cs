// Stand-in for AutoCAD 2023's managed API (Autodesk.AutoCAD.EditorInput): AutoCAD, the host, can't run here.
// The editor's command line is standard output.
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Error,
    }

    public class SelectionFilter
    {
        internal readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] value)
        {
            values = value;
        }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public ObjectId[] GetObjectIds() => ids;
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class Editor
    {
        private readonly Document document;

        internal Editor(Document document)
        {
            this.document = document;
        }

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>The entities of model space that match every typed value: 0 DXF name, 60 visibility, 410 layout name.</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = document.Database.ModelSpace.Where(id => filter.values.All(value => Matches(id, value))).ToArray();
            return new PromptSelectionResult(ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error, new SelectionSet(ids));
        }

        private static bool Matches(ObjectId id, TypedValue value)
        {
            switch (value.TypeCode)
            {
                case 0:
                    // Compares the whole DXF name, unlike AutoCAD, which also reads wildcards and
                    // comma-separated lists in code 0.
                    return string.Equals(id.ObjectClass.DxfName, (string)value.Value, StringComparison.OrdinalIgnoreCase);
                case 60: // the stand-in has no invisible entities
                    return Convert.ToInt32(value.Value) == 0;
                case 410:
                    return string.Equals("Model", (string)value.Value, StringComparison.OrdinalIgnoreCase);
                default:
                    // Any other type code matches nothing in this stub, where AutoCAD filters on
                    // it.
                    return false;
            }
        }
    }
}
