using Autodesk.AutoCAD.DatabaseServices;


namespace Layer_Functions
{

    public class Layer_Handler
    {
        /// <summary>
        /// Layer name of an entity
        /// </summary>
        /// <returns>null when the id is no entity</returns>
        public static string GetLayer(Database db, ObjectId id)
        {
            string layer = null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent != null)
                    layer = ent.Layer;
                tr.Commit();
            }
            return layer;
        }

        /// <summary>
        /// Make the layer in the layer table when it is missing
        /// </summary>
        /// <returns>name of the layer</returns>
        public static string GetLayer(Database db, string layerName)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!layerTable.Has(layerName))
                {
                    var layer = new LayerTableRecord();
                    layer.Name = layerName;
                    layerTable.UpgradeOpen();
                    layerTable.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                }
                tr.Commit();
            }
            return layerName;
        }
    }
}
