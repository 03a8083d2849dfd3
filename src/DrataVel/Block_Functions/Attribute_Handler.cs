/*
 * Reads and writes block attributes in an AutoCAD drawing database, working either on the
 * AttributeReference values of one block reference or on the AttributeDefinition entities of a
 * block definition (BlockTableRecord). Each method starts its own transaction from the database it
 * is given, opens objects for read and upgrades to write only where it changes something, then
 * commits. Tags are matched in several ways: case-insensitive equality, exact equality, trimmed
 * upper-case comparison, or a Regex. The Regex overloads return one message per change, and the
 * layer-changing methods look up the layer through Layer_Handler.GetLayer.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

using Layer_Functions;
using Autodesk.AutoCAD.Colors;


namespace Block_Functions
{

    public class Attribute_Handler
    {
        /// <summary>
        /// Writes the value into every attribute whose tag equals attName, ignoring case, and does
        /// not stop at the first match. If the id is not a BlockReference, nothing changes; the
        /// transaction is still committed in finally.
        /// </summary>
        public static void SetAttribute(ObjectId blkRefId, string attName, string attValue)
        {
            #region Verify attr value

            // A null attValue is stored as an empty string, so the attribute is cleared rather
            // than left alone.
            var att_value = "";

            if (attValue != null)
                att_value = attValue;

            #endregion

            // The transaction comes from the id's own database, so the method works on any open
            // database and not only the active drawing.
            using (Transaction tr = blkRefId.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    var blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                    
                    if (blkRef == null)
                        return;

                    AttributeCollection attCol = blkRef.AttributeCollection;
                    foreach (ObjectId objId in attCol)
                    {
                        var attRef = tr.GetObject(objId, OpenMode.ForRead) as AttributeReference;
                        // This if statement can check for a different case if necessary
                        if (attRef.Tag.Equals(attName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Attributes are opened for read, and only the matching ones are
                            // upgraded to write and then downgraded again.
                            attRef.UpgradeOpen();
                            attRef.TextString = att_value;
                            attRef.DowngradeOpen();
                        }
                    }
                }
                catch
                {
                    
                }
                finally
                {
                    tr.Commit();                
                }
            }
        }

        /// <summary>
        /// Unlike the string overload, a null value returns an empty list before any transaction
        /// starts. Only attributes whose text actually differs are written, so each message stands
        /// for a real change; for example, tag TITLE holding "Old" with attValue "New" yields
        /// "updating attribute 'TITLE' from 'Old' to 'New'".
        /// </summary>
        public static List<string> SetAttribute(ObjectId blkRefId, Regex name_pattern, string attValue)
        {
            List<string> ret = new List<string>();

            if (attValue == null)
                return ret;

            using (Transaction tr = blkRefId.Database.TransactionManager.StartTransaction())
            {
                // blkRefId must refer to a BlockReference: there is no null guard or catch here,
                // so the exception goes to the caller and the transaction is disposed without a
                // commit.
                var blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                AttributeCollection attCol = blkRef.AttributeCollection;
                foreach (ObjectId objId in attCol)
                {
                    var attRef = tr.GetObject(objId, OpenMode.ForRead) as AttributeReference;
                    // The comparison runs before UpgradeOpen, so attributes that would keep their
                    // text are never opened for write.
                    if (name_pattern.IsMatch(attRef.Tag) && attRef.TextString != attValue)
                    {
                        attRef.UpgradeOpen();
                        // The old text is saved before it is overwritten so the message can report
                        // both values.
                        var prev_val = attRef.TextString;
                        attRef.TextString = attValue;
                        attRef.DowngradeOpen();
                        ret.Add(string.Format("updating attribute '{0}' from '{1}' to '{2}'",
                                               attRef.Tag,
                                               prev_val,
                                               attValue));
                    }
                }
                tr.Commit();
            }
            return ret;
        }


        /// <summary>
        /// Calls transform with the current text of each attribute whose tag matches and writes the
        /// result when it differs; for example, s =&gt; s.ToUpper() turns "abc" into "ABC" and adds
        /// a message, but leaves "ABC" untouched with no message. A null transform or pattern
        /// returns an empty list.
        /// </summary>
        public static List<string> SetAttribute(ObjectId blkRefId, Regex name_pattern, Func<string, string> transform)
        {
            List<string> ret = new List<string>();

            if (transform == null || name_pattern == null)
                return ret;

            using (Transaction tr = blkRefId.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    var blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                    if (blkRef == null)
                        return ret;

                    AttributeCollection attCol = blkRef.AttributeCollection;
                    if (attCol == null)
                        return ret;

                    foreach (ObjectId objId in attCol)
                    {
                        var attRef = tr.GetObject(objId, OpenMode.ForRead) as AttributeReference;
                        if (name_pattern.IsMatch(attRef.Tag))
                        {
                            // Here the attribute is upgraded before transform runs, so every
                            // matching attribute is opened for write even when its value stays the
                            // same.
                            attRef.UpgradeOpen();
                            var prev_val = attRef.TextString;
                            var new_val = transform(prev_val);
                            // When the values are equal, nothing is written and no message is
                            // added; the loop moves on with that attribute still open for write
                            // until the transaction ends.
                            if (prev_val == new_val)
                            {
                                continue;
                            }
                            attRef.TextString = new_val;
                            attRef.DowngradeOpen();
                            ret.Add(string.Format("updating attribute '{0}' from '{1}' to '{2}'",
                                                   attRef.Tag,
                                                   prev_val,
                                                   new_val));
                        }
                    }
                }                
                catch(Exception)
                {
                    
                }                
                finally
                {
                    // Because the commit is in finally, changes made before an exception (for
                    // example, one thrown by transform) are kept, and the returned list holds the
                    // messages up to that point.
                    tr.Commit();
                }
                
            }
            return ret;
        }
            

        /// <summary>
        /// Returns the text of the first attribute whose tag matches att_name, ignoring case. It
        /// returns false, with att_value null, for a null id, an id that is not a block insert, or
        /// when no tag matches.
        /// </summary>
        public static bool TryGetAttribute(ObjectId blkref_id, string att_name, out string att_value)
        {
            att_value = null;
            
            if (blkref_id == ObjectId.Null) return false;
            
            // ObjectClass is read from the id without opening the object; INSERT is the DXF class
            // name of block references, so other entity types are rejected before any transaction
            // starts.
            if (blkref_id.ObjectClass.DxfName != "INSERT") return false;
            
            using (Transaction tr = blkref_id.Database.TransactionManager.StartTransaction())
            {
                var blkRef = tr.GetObject(blkref_id, OpenMode.ForRead) as BlockReference;
                
                if (blkRef == null)
                {
                    tr.Commit();
                    return false;
                }
                
                var attCol = blkRef.AttributeCollection;
                
                foreach (ObjectId objId in attCol)
                {
                    var attRef = tr.GetObject(objId, OpenMode.ForRead) as AttributeReference;

                    if (attRef.Tag.Equals(att_name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        att_value = attRef.TextString;
                        // The transaction is committed before the early return, and the using
                        // block then disposes it.
                        tr.Commit();
                        return true;
                    }
                }
                tr.Commit();
            }

            return false;
        }


        /// <summary>
        /// Unlike SetAttribute, this compares tags exactly and case-sensitively and stops at the
        /// first match. For example, a tag "Title" is not matched by attName "TITLE". It returns
        /// true only if a tag matched, and a null value is written as an empty string.
        /// </summary>
        public static bool TrySetAttribute(ObjectId blkRefId, string attName, string attValue)
        {
            bool status = false;

            #region Verify attr value

            var att_value = "";
            if (attValue != null)
                att_value = attValue;

            #endregion

            using (Transaction tr = blkRefId.Database.TransactionManager.StartTransaction())
            {
                // Requires a BlockReference id: there is no null guard here, so any other object
                // type throws to the caller.
                var blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                var attCol = blkRef.AttributeCollection;
                
                foreach (ObjectId objId in attCol)
                {
                    var attRef = tr.GetObject(objId, OpenMode.ForRead) as AttributeReference;
                    if (attRef.Tag == attName)
                    {
                        attRef.UpgradeOpen();
                        attRef.TextString = att_value;
                        attRef.DowngradeOpen();
                        status = true;
                        break;
                    }
                }
                tr.Commit();
            }
            return status;
        }


        /// <summary>
        /// Changes the block definition behind the reference, not the reference's own
        /// AttributeReferences, so the change applies to the definition that every reference of
        /// that block shares. Every entity in the definition is opened for write, including those
        /// that are not attributes.
        /// </summary>
        public static List<string> ChangeAttributeHeight(ObjectId blkRefId, Regex tagPattern, int height)
        {
            var ret = new List<string>();

            var db = blkRefId.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                if (blkRef != null)
                {
                    // BlockReference.BlockTableRecord gives the id of the definition this
                    // reference inserts.
                    var blkDef = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    
                    //Check each entity in the block
                    foreach (ObjectId entId in blkDef)
                    {
                        DBObject ent = tr.GetObject(entId, OpenMode.ForWrite);
                        if (ent is AttributeDefinition)
                        {
                            var att_def = (AttributeDefinition)ent;
                            if (tagPattern.IsMatch(att_def.Tag))
                            {
                                att_def.Height = height;
                                ret.Add(string.Format("updating attribute '{0}' for block '{1}' to height '{2}'",
                                                       att_def.Tag, 
                                                       blkDef.Name,
                                                       height));
                            }
                        }
                    }
                }
                tr.Commit();
            }
            return ret;
        }


        /// <summary>
        /// Same walk as ChangeAttributeHeight, setting the ColorIndex of each matching
        /// AttributeDefinition.
        /// </summary>
        public static List<string> ChangeAttributeColor(ObjectId blkRefId, Regex tagPattern, int colorIndex)
        {
            var ret = new List<string>();

            var db = blkRefId.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                if (blkRef != null)
                {
                    var blkDef = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    
                    //Check each entity in the block
                    foreach (ObjectId entId in blkDef)
                    {
                        DBObject ent = tr.GetObject(entId, OpenMode.ForWrite);
                        if (ent is AttributeDefinition)
                        {
                            var att_def = (AttributeDefinition)ent;
                            if (tagPattern.IsMatch(att_def.Tag))
                            {
                                // Taking the value modulo 257 keeps non-negative inputs in 0..256:
                                // 300 becomes 43, 256 stays 256 and 257 becomes 0. The message
                                // reports the stored value, not the input.
                                att_def.ColorIndex = colorIndex % (256 + 1);
                                ret.Add(string.Format("updating attribute '{0}' for block '{1}' to color '{2}' (0 - 256)",
                                                       att_def.Tag, 
                                                       blkDef.Name,
                                                       att_def.ColorIndex));
                            }
                        }
                    }
                }
                tr.Commit();
            }
            return ret;
        }


        /// <summary>
        /// Moves each matching AttributeDefinition to the layer returned by Layer_Handler.GetLayer
        /// and sets its color ByBlock. The message reports the requested layerName.
        /// </summary>
        public static List<string> ChangeAttributeLayer(ObjectId blkRefId, Regex tagPattern, string layerName)
        {
            var ret = new List<string>();

            var db = blkRefId.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blkRef = tr.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                if (blkRef != null)
                {
                    var blkDef = tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    
                    //Check each entity in the block
                    foreach (ObjectId entId in blkDef)
                    {
                        DBObject ent = tr.GetObject(entId, OpenMode.ForWrite);
                        if (ent is AttributeDefinition)
                        {
                            var att_def = (AttributeDefinition)ent;
                            if (tagPattern.IsMatch(att_def.Tag))
                            {
                                att_def.Layer = Layer_Handler.GetLayer(db, layerName);
                                // The color is built with ColorMethod.ByBlock and index 256.
                                att_def.Color = Color.FromColorIndex(ColorMethod.ByBlock, 256);
                                
                                ret.Add(string.Format("updating attribute '{0}' for block '{1}' to layer '{2}'",
                                                       att_def.Tag, 
                                                       blkDef.Name,
                                                       layerName));
                            }
                        }
                    }
                }
                tr.Commit();
            }
            return ret;
        }

        /// <summary>
        /// Takes a block definition id directly rather than a reference, matches the tag exactly
        /// and case-sensitively, and returns no messages. Matching attributes get the resolved
        /// layer and a ByBlock color built with index 1.
        /// </summary>
        public static void ChangeAttributeLayer(ObjectId blockDefId, string attName, string layerName)
        {
            Database db = blockDefId.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blkDef = tr.GetObject(blockDefId, OpenMode.ForRead) as BlockTableRecord;
                //for each ent in the block...
                foreach (ObjectId entId in blkDef)
                {
                    DBObject ent = tr.GetObject(entId, OpenMode.ForWrite);
                    if (ent is AttributeDefinition)
                    {
                        AttributeDefinition attrib = (AttributeDefinition)ent;
                        if (attrib.Tag == attName)
                        {
                            attrib.Layer = Layer_Handler.GetLayer(db, layerName);
                            attrib.Color = Color.FromColorIndex(ColorMethod.ByBlock, 1);
                        }
                    }
                }
                tr.Commit();
            }
        }


        /// <summary>
        /// Returns true as soon as an AttributeDefinition's tag equals attName exactly, including
        /// case. The transaction comes from the db argument, so blkDefId must belong to that
        /// database.
        /// </summary>
        public static bool CheckAttributeExistance(Database db, ObjectId blkDefId, String attName)
        {
            bool ret = false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blkDef = tr.GetObject(blkDefId, OpenMode.ForRead) as BlockTableRecord;
                //for each ent in the block...
                foreach (ObjectId entId in blkDef)
                {
                    var ent = tr.GetObject(entId, OpenMode.ForRead);
                    if (ent != null && ent is AttributeDefinition)
                    {
                        var attrib = ent as AttributeDefinition;
                        if (attrib.Tag == attName)
                        {
                            ret = true;
                            break;
                        }
                    }
                }
                tr.Commit();
            }
            return ret;
        }


        /// <summary>
        /// Appends a new AttributeDefinition with the given tag and layer to the definition.
        /// Nothing is added when the target is model space, the id is not a BlockTableRecord, or
        /// the tag already exists. No other property of the new definition is set here.
        /// </summary>
        public static void AddAttributeFromBlockDefinition(Database db, 
                                                           ObjectId blkDefId, 
                                                           string tagName, 
                                                           string layername = "0")
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                    //We're not supposed to do this
                    if (blkDefId == bt[BlockTableRecord.ModelSpace])
                        return;

                    // Get the block definiton
                    var blkDef = tr.GetObject(blkDefId, OpenMode.ForRead) as BlockTableRecord;

                    if (blkDef == null)
                        return;

                    // CheckAttributeExistance starts a second transaction nested inside this one.
                    // Its check is case-sensitive, so an existing "TAG" does not stop a new "Tag"
                    // from being added.
                    if (CheckAttributeExistance(db, blkDefId, tagName))
                        return;

                    var new_att_def = new AttributeDefinition();
                    new_att_def.Tag = tagName;
                    new_att_def.Layer = Layer_Handler.GetLayer(db, layername);
                    
                    // AppendEntity needs the definition open for write, so it is upgraded only
                    // once all the early-return checks have passed.
                    blkDef.UpgradeOpen();

                    blkDef.AppendEntity(new_att_def);

                    // This must follow AppendEntity: it registers the new object with the
                    // transaction so it is committed with it.
                    tr.AddNewlyCreatedDBObject(new_att_def, true);
                }
                catch(ArgumentNullException)
                {
                }
                finally
                {
                    // Early returns in try still reach this commit; on those paths nothing has
                    // been modified.
                    tr.Commit();
                }

            }
        }

        /// <summary>
        /// Erases every AttributeDefinition whose tag matches tagName after trimming and
        /// upper-casing both, so " title " matches "TITLE". Model space is skipped, and no
        /// AttributeReference of existing inserts is opened.
        /// </summary>
        public static void DeleteAttributeFromBlockDefinition(Database db, ObjectId blkDefId, String tagName)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                    //We're not supposed to do this
                    if (blkDefId == bt[BlockTableRecord.ModelSpace])
                        return;
                    
                    // Get the block definiton
                    var blkDef = tr.GetObject(blkDefId, OpenMode.ForRead) as BlockTableRecord;

                    //for each ent in the block...
                    foreach (ObjectId entId in blkDef)
                    {
                        // Inspect the AttributeDefinition objects 
                        // as we search for the one that matches 
                        // our string
                        var att_def = tr.GetObject(entId, OpenMode.ForRead) as AttributeDefinition;
                        
                        // entity may belong to another class, so it can be null
                        if (att_def == null)
                            continue;
                        
                        if (att_def.Tag.ToUpper().Trim() == tagName.ToUpper().Trim())
                        {
                            // Both the definition and the attribute are upgraded before Erase and
                            // downgraded afterwards, so the loop carries on over read-open
                            // objects.
                            blkDef.UpgradeOpen();
                            att_def.UpgradeOpen();
                            att_def.Erase();
                            att_def.DowngradeOpen();
                            blkDef.DowngradeOpen();
                        }
                    }
                }
                catch{          }
                finally
                {
                    // Committing in finally keeps any erasures made before an exception was
                    // caught.
                    tr.Commit();
                }

            }
        }
    }
}
