// Stand-in for AutoCAD 2023's managed API (Autodesk.AutoCAD.DatabaseServices): AutoCAD, the host, can't run here.
// A drawing lives in memory; drawing files are read as DXF text, whatever their extension.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    public enum FileOpenMode
    {
        OpenForReadAndAllShare,
    }

    public enum DuplicateRecordCloning
    {
        Ignore,
    }

    public enum UnitsValue
    {
        Undefined,
        Millimeters,
        Meters,
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        public static readonly ObjectId Null = new ObjectId();

        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }

        public Database Database => Target?.Database;

        public RXClass ObjectClass => RXObject.GetClass(Target.GetType());

        public bool IsErased => Target != null && Target.IsErased;

        public static bool operator ==(ObjectId left, ObjectId right) => left.Target == right.Target;

        public static bool operator !=(ObjectId left, ObjectId right) => left.Target != right.Target;

        public override bool Equals(object obj) => obj is ObjectId id && id.Target == Target;

        public override int GetHashCode() => Target == null ? 0 : Target.GetHashCode();
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection()
        {
        }

        public ObjectIdCollection(ObjectId[] ids) : base(ids)
        {
        }
    }

    public struct IdPair
    {
        internal IdPair(ObjectId key, ObjectId value, bool isCloned)
        {
            Key = key;
            Value = value;
            IsCloned = isCloned;
        }

        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
    }

    public class IdMapping : List<IdPair>
    {
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    /// <summary>Hands the objects themselves: changes take effect at once, open modes are not enforced.</summary>
    public class Transaction : IDisposable
    {
        /// <summary>
        /// An erased object is handed back here as well; AutoCAD throws eWasErased when an erased
        /// object is opened without asking for erased ones.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Target ?? throw new Runtime.Exception("eNullObjectId");

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
        }

        /// <summary>
        /// Disposing without Commit keeps every change here, whereas AutoCAD aborts an uncommitted
        /// transaction when it is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase => Application.DocumentManager.MdiActiveDocument.Database;
    }

    public static class SymbolUtilityServices
    {
        public static bool IsBlockModelSpaceName(string name) => string.Equals(name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase);

        public static bool IsBlockPaperSpaceName(string name) => name.StartsWith(BlockTableRecord.PaperSpace, StringComparison.OrdinalIgnoreCase);

        public static bool IsBlockLayoutName(string name) => IsBlockModelSpaceName(name) || IsBlockPaperSpaceName(name);
    }

    public class Database : IDisposable
    {
        private long lastHandle;

        /// <summary>
        /// Both flags are ignored and the tables, both spaces and layer 0 are always built. AutoCAD
        /// leaves a database made with buildDefaultDrawing false empty until a drawing is read in.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            BlockTableId = Add(new BlockTable(), ObjectId.Null);
            LayerTableId = Add(new LayerTable(), ObjectId.Null);
            BlockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            BlockTable.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            MakeLayer("0");
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        private BlockTable BlockTable => (BlockTable)BlockTableId.Target;
        private LayerTable LayerTable => (LayerTable)LayerTableId.Target;
        internal BlockTableRecord ModelSpace => (BlockTableRecord)BlockTable[BlockTableRecord.ModelSpace].Target;

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDxf(fileName);

        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password) => ReadDxf(fileName);

        public void CloseInput(bool closeFile)
        {
        }

        /// <summary>A new block holding copies of the model-space entities of the source drawing.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var block = AddBlock(blockName);
            foreach (ObjectId id in dataBase.ModelSpace)
                CopyEntity((Entity)id.Target, block.AppendEntity, null);
            return block.ObjectId;
        }

        /// <summary>Copies blocks of this database into the owner's database; a block of that name that is there already is kept (DuplicateRecordCloning.Ignore).</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // The mapping is never filled here, while AutoCAD records each source and clone pair
            // in it.
            foreach (var blockId in identifiers)
                id.Database.CopyBlock(blockId.Database == this ? (BlockTableRecord)blockId.Target : throw new Runtime.Exception("eWrongDatabase"));
        }

        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferTranslation)
        {
            foreach (var entityId in identifiers)
                CopyEntity((Entity)entityId.Target, ((BlockTableRecord)id.Target).AppendEntity, mapping);
        }

        public void Dispose()
        {
        }

        internal ObjectId Add(DBObject obj, ObjectId ownerId)
        {
            obj.Database = this;
            obj.OwnerId = ownerId;
            obj.Handle = new Handle(++lastHandle);
            obj.ObjectId = new ObjectId(obj);
            return obj.ObjectId;
        }

        internal bool HasLayer(string name) => LayerTable.Has(name);

        private string MakeLayer(string name)
        {
            if (!LayerTable.Has(name))
                LayerTable.Add(new LayerTableRecord { Name = name });
            return name;
        }

        private BlockTableRecord AddBlock(string name)
        {
            var block = new BlockTableRecord { Name = name };
            BlockTable.Add(block);
            return block;
        }

        private ObjectId CopyBlock(BlockTableRecord source)
        {
            if (source.Database == this)
                return source.ObjectId;
            if (BlockTable.Has(source.Name))
                return BlockTable[source.Name];
            var block = AddBlock(source.Name);
            block.dynamicProperties.AddRange(source.dynamicProperties);
            foreach (ObjectId id in source)
                CopyEntity((Entity)id.Target, block.AppendEntity, null);
            return block.ObjectId;
        }

        // A block reference is copied with its attribute references, and with its block when that is in another database.
        private void CopyEntity(Entity source, Func<Entity, ObjectId> append, IdMapping mapping)
        {
            var copy = source.Copy();
            var reference = copy as BlockReference;
            if (reference != null)
                reference.BlockTableRecord = CopyBlock(reference.Block);
            append(copy);
            copy.layer = MakeLayer(source.layer);
            mapping?.Add(new IdPair(source.ObjectId, copy.ObjectId, true));
            if (reference != null)
                foreach (ObjectId id in ((BlockReference)source).AttributeCollection)
                    CopyEntity((Entity)id.Target, entity => reference.AttributeCollection.AppendAttribute((AttributeReference)entity), mapping);
        }

        // Code and value on alternate lines. Read: each BLOCK (2 name) up to ENDBLK, model space in the ENTITIES section,
        // and in them ATTDEF, LWPOLYLINE and INSERT (8 layer); the rest is skipped. Block base points are taken as the origin.
        private void ReadDxf(string fileName)
        {
            var lines = File.ReadAllLines(fileName);
            var records = new List<Tuple<string, Dictionary<int, string>>>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture);
                if (code == 0)
                    records.Add(Tuple.Create(lines[i + 1].Trim(), new Dictionary<int, string>()));
                else if (records.Count > 0)
                    records[records.Count - 1].Item2[code] = lines[i + 1].Trim();
            }

            BlockTableRecord owner = null;
            foreach (var record in records)
            {
                var values = record.Item2;
                Entity entity = null;
                switch (record.Item1)
                {
                    case "SECTION":
                        owner = values[2] == "ENTITIES" ? ModelSpace : null;
                        break;
                    case "BLOCK":
                        owner = BlockTable.Has(values[2]) ? (BlockTableRecord)BlockTable[values[2]].Target : AddBlock(values[2]);
                        break;
                    case "ENDBLK":
                    case "ENDSEC":
                        owner = null;
                        break;
                    case "ATTDEF":
                        entity = new AttributeDefinition
                        {
                            Tag = values[2],
                            TextString = values.ContainsKey(1) ? values[1] : "",
                            Height = Number(values, 40),
                            Position = Point(values),
                        };
                        break;
                    case "LWPOLYLINE":
                        entity = new Polyline();
                        break;
                    case "INSERT":
                        entity = new BlockReference(Point(values), BlockTable[values[2]]);
                        break;
                }
                if (entity != null && owner != null)
                {
                    owner.AppendEntity(entity);
                    entity.layer = MakeLayer(values.ContainsKey(8) ? values[8] : "0");
                }
            }
        }

        private static double Number(Dictionary<int, string> values, int code)
        {
            return values.ContainsKey(code) ? double.Parse(values[code], CultureInfo.InvariantCulture) : 0;
        }

        private static Point3d Point(Dictionary<int, string> values) => new Point3d(Number(values, 10), Number(values, 20), Number(values, 30));
    }
}
