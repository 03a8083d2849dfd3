// Stand-in for AutoCAD 2023's managed API (Autodesk.AutoCAD.DatabaseServices): AutoCAD, the host, can't run here.
// The drawing's objects; the stand-in makes no anonymous blocks and converts no units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public abstract class DBObject : RXObject, IDisposable
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public bool IsErased { get; private set; }

        public void Erase() => Erase(true);

        public void Erase(bool erasing) => IsErased = erasing;

        /// <summary>
        /// Does nothing, because this stub tracks no open modes. Writing to an object opened for
        /// read succeeds here, where AutoCAD throws eNotOpenForWrite.
        /// </summary>
        public void UpgradeOpen()
        {
        }

        public void DowngradeOpen()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Symbol names compare without case.</summary>
    public abstract class SymbolTable : DBObject
    {
        private readonly Dictionary<string, ObjectId> records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public ObjectId this[string key] => records.TryGetValue(key, out var id) ? id : throw new Runtime.Exception("eKeyNotFound");

        public bool Has(string key) => records.ContainsKey(key);

        public ObjectId Add(SymbolTableRecord value)
        {
            // A name already present is silently remapped to the new record, where AutoCAD throws
            // eDuplicateRecordName.
            records[value.Name] = Database.Add(value, ObjectId);
            return value.ObjectId;
        }
    }

    public class BlockTable : SymbolTable
    {
    }

    public class LayerTable : SymbolTable
    {
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        internal readonly List<DynamicBlockReferenceProperty> dynamicProperties = new List<DynamicBlockReferenceProperty>();
        private readonly List<ObjectId> entities = new List<ObjectId>();

        public UnitsValue Units { get; set; }
        public bool HasAttributeDefinitions => this.Any(id => id.Target is AttributeDefinition);
        public bool IsLayout => SymbolUtilityServices.IsBlockLayoutName(Name);
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        /// <summary>
        /// Always false here, where AutoCAD reports whether the block comes from an external
        /// reference.
        /// </summary>
        public bool IsFromExternalReference => false;

        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(Database.Add(entity, ObjectId));
            return entity.ObjectId;
        }

        /// <summary>Stands in for AutoCAD's block editor: declares a dynamic property that each new reference of this block gets its own copy of.</summary>
        public void AddDynamicProperty(string propertyName, object value, DynamicBlockReferencePropertyUnitsType unitsType, bool readOnly, params object[] allowedValues)
        {
            dynamicProperties.Add(new DynamicBlockReferenceProperty(propertyName, value, unitsType, readOnly, allowedValues));
        }

        /// <summary>
        /// Empty in this stub, which makes no anonymous blocks to update.
        /// </summary>
        public void UpdateAnonymousBlocks()
        {
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => !id.IsErased).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Entity : DBObject
    {
        internal string layer = "0";

        /// <summary>Throws, as the host does, for a layer that the entity's database (the working database while it is in none) lacks.</summary>
        public string Layer
        {
            get => layer;
            set
            {
                if (!(Database ?? HostApplicationServices.WorkingDatabase).HasLayer(value))
                    throw new Runtime.Exception("eKeyNotFound");
                layer = value;
            }
        }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }

        internal virtual Entity Copy() => (Entity)MemberwiseClone();
    }

    public class Polyline : Entity
    {
    }

    public abstract class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public double Height { get; set; }
        public Point3d Position { get; set; }

        public void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; }
        public bool Constant { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; }

        /// <summary>
        /// Copies only tag, text, height, layer and position, where AutoCAD copies the definition's
        /// other properties too, such as color and justification.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            Tag = attributeDefinition.Tag;
            TextString = attributeDefinition.TextString;
            Height = attributeDefinition.Height;
            layer = attributeDefinition.layer;
            Position = attributeDefinition.Position.TransformBy(blockTransform);
        }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference owner;
        private readonly List<ObjectId> attributes = new List<ObjectId>();

        internal AttributeCollection(BlockReference owner)
        {
            this.owner = owner;
        }

        public ObjectId AppendAttribute(AttributeReference attributeReference)
        {
            attributes.Add(owner.Database.Add(attributeReference, owner.ObjectId));
            return attributeReference.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => attributes.Where(id => !id.IsErased).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        private Scale3d scaleFactors = new Scale3d(1);

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            BlockTransform = new Matrix3d(new double[] { 1, 0, 0, position.X, 0, 1, 0, position.Y, 0, 0, 1, position.Z, 0, 0, 0, 1 });
            AttributeCollection = new AttributeCollection(this);
            DynamicBlockReferencePropertyCollection = Block.dynamicProperties.Select(property => property.Copy()).ToList();
        }

        public ObjectId BlockTableRecord { get; internal set; }
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public string Name => Block.Name;
        public Matrix3d BlockTransform { get; private set; }
        public Point3d Position => Point3d.Origin.TransformBy(BlockTransform);
        /// <summary>
        /// Fixed at 1, where AutoCAD gives the conversion factor between the block's units and the
        /// drawing's units.
        /// </summary>
        public double UnitFactor => 1;
        public AttributeCollection AttributeCollection { get; private set; }
        public List<DynamicBlockReferenceProperty> DynamicBlockReferencePropertyCollection { get; private set; }
        public bool IsDynamicBlock => DynamicBlockReferencePropertyCollection.Count > 0;

        public Scale3d ScaleFactors
        {
            get => scaleFactors;
            set
            {
                BlockTransform = BlockTransform * new Matrix3d(new double[] { value.X / scaleFactors.X, 0, 0, 0, 0, value.Y / scaleFactors.Y, 0, 0, 0, 0, value.Z / scaleFactors.Z, 0, 0, 0, 0, 1 });
                scaleFactors = value;
            }
        }

        internal BlockTableRecord Block => (BlockTableRecord)BlockTableRecord.Target;

        /// <summary>Makes the block transform transform × BlockTransform, and moves the attribute references with it.</summary>
        public void TransformBy(Matrix3d transform)
        {
            BlockTransform = transform * BlockTransform;
            foreach (ObjectId id in AttributeCollection)
                ((AttributeReference)id.Target).TransformBy(transform);
        }

        internal override Entity Copy()
        {
            var copy = (BlockReference)base.Copy();
            copy.AttributeCollection = new AttributeCollection(copy);
            copy.DynamicBlockReferencePropertyCollection = DynamicBlockReferencePropertyCollection.Select(property => property.Copy()).ToList();
            return copy;
        }
    }

    public enum DynamicBlockReferencePropertyUnitsType
    {
        NoUnits,
        Angular,
        Distance,
    }

    public class DynamicBlockReferenceProperty
    {
        private readonly object[] allowedValues;

        internal DynamicBlockReferenceProperty(string propertyName, object value, DynamicBlockReferencePropertyUnitsType unitsType, bool readOnly, object[] allowedValues)
        {
            PropertyName = propertyName;
            Value = value;
            UnitsType = unitsType;
            ReadOnly = readOnly;
            this.allowedValues = allowedValues;
        }

        public string PropertyName { get; }
        /// <summary>
        /// Takes any value here, where AutoCAD throws when the property is read-only or the value
        /// is not among its allowed values.
        /// </summary>
        public object Value { get; set; }
        public DynamicBlockReferencePropertyUnitsType UnitsType { get; }
        public bool ReadOnly { get; }

        /// <summary>Empty for a property that takes any value.</summary>
        public object[] GetAllowedValues() => (object[])allowedValues.Clone();

        internal DynamicBlockReferenceProperty Copy() => (DynamicBlockReferenceProperty)MemberwiseClone();
    }
}
