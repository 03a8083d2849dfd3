/*
 * Static helpers for AutoCAD blocks. They find block references in model space by name, handle,
 * attribute value or dynamic property. They read and write attributes and dynamic properties,
 * create block definitions or load them from DWG files, and insert, clone, replace or erase
 * references. Each helper starts its own transaction on the database of the ObjectId it receives,
 * or on the working or active database, and commits it, even when it only reads. Several helpers
 * call one another while their own transaction is still open, so the inner transactions nest in
 * the same transaction manager. The searches all run through GetBlocksInModelSpace, which uses the
 * editor of the active document, and through GetBlockName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using System.Text.RegularExpressions;
using User_Functions;
using Layer_Functions;
using File_Functions;
using Matrix_Functions;

namespace Block_Functions
{
    /// <summary>
    /// Has only static methods and no fields. Every call works from its arguments or from the
    /// current database, so calls share no state apart from the drawing itself.
    /// </summary>
    public class Block_Handler
    {


        //get polylines from block refrences
        public static List<Polyline> SearchPolyLine(ObjectId blkRefId, Predicate<Polyline> tester)
        {
            // Collects the lightweight polylines that make up a block reference's definition, not
            // polylines drawn in model space. A null or non-reference id yields an empty list. Any
            // exception is swallowed, so a failure returns whatever was collected up to that
            // point.
            var res = new List<Polyline>();
            using (Transaction trans = blkRefId.Database.TransactionManager.StartTransaction())
            {

                try
                {
                    var blkRef = trans.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;

                    if (blkRef == null) return res;

                    var blkRec = trans.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                    foreach (ObjectId item in blkRec)
                    {
                        // The DXF class name is checked on the ObjectId before anything is opened,
                        // so other entities in the definition are never opened.
                        if (item.ObjectClass.DxfName == "LWPOLYLINE")
                        {
                            var lwpol = trans.GetObject(item, OpenMode.ForRead) as Polyline;

                            // The rule is inverted: a polyline is kept only when the tester
                            // returns false. A predicate such as p => p.Closed therefore returns
                            // the open polylines.
                            if (lwpol != null && tester(lwpol) == false)
                            {
                                res.Add(lwpol);
                            }
                        }
                    }




                }
                catch
                {

                }


                finally
                {
                    // Sits in finally, so the transaction is also committed after the early return
                    // for a non-reference and after a swallowed exception.
                    trans.Commit();
                }
            }

            return res;
        }






        /// <summary>
        /// Find block by name using regex case insensitive
        /// </summary>
        /// <param name="name"></param>
        /// <returns>List of ObjectIds already in database</returns>
        public static List<ObjectId> FindBlockByName(string name)
        {
            // The name is used as a regular expression, not as a literal. "DOOR" also matches
            // "MAIN_DOOR_2", and characters such as '.' or '+' keep their regex meaning.
            var patterns = new List<Regex>() { new Regex(name, RegexOptions.IgnoreCase) };
            return FindBlockByName(patterns);
        }

        /// <summary>
        /// Find all blocks in modelspace of current database by their name
        /// </summary>
        /// <param name="namesInUpperCase"></param>
        /// <returns></returns>
        public static List<ObjectId> FindBlockByName(HashSet<string> namesInUpperCase)
        {
            // Exact-name lookup. Each block name is trimmed and upper-cased before the set is
            // checked, so the set must hold upper-case names, for example "VALVE", which matches
            // references named " valve ".
            Database db = HostApplicationServices.WorkingDatabase;
            Transaction trans = db.TransactionManager.StartTransaction();
            List<ObjectId> resultIds = new List<ObjectId>();
            try
            {
                // GetBlocksInModelSpace returns null when the selection finds nothing, so the loop
                // then runs over an empty array and the result is an empty list.
                var blockIds = GetBlocksInModelSpace() ?? new ObjectId[0];
                foreach (var id in blockIds)
                {
                    // Anonymous and dynamic references are reported under their dynamic
                    // definition's name by GetBlockName, so "*U12" is compared as its source block
                    // name.
                    var name = GetBlockName(id).Trim().ToUpper();
                    if (namesInUpperCase.Contains(name))
                    {
                        resultIds.Add(id);
                    }
                }

            }
            catch (Exception ex)
            {
                User_Handler.WriteLine("Error in Transaction : " + ex.ToString());
                throw ex;
            }
            finally
            {
                trans.Commit();

            }

            return resultIds;
        }



        /// <summary>
        /// Find all blocks in modelspace of current database by their name
        /// </summary>
        /// <param name="patterns"></param>
        /// <returns></returns>
        public static List<ObjectId> FindBlockByName(List<Regex> patterns)
        {
            Database db = HostApplicationServices.WorkingDatabase;
            Transaction trans = db.TransactionManager.StartTransaction();
            List<ObjectId> resultIds = new List<ObjectId>();
            try
            {
                var blockIds = GetBlocksInModelSpace() ?? new ObjectId[0];
                foreach (var id in blockIds)
                {
                    // The block name is upper-cased but not trimmed before matching. A pattern
                    // without IgnoreCase must therefore be written in upper case to match.
                    var blockName = GetBlockName(id).ToUpper();

                    // A block is kept if at least one pattern matches. An empty pattern list
                    // returns nothing.
                    if (patterns.Find(p => p.IsMatch(blockName)) != null)
                    {
                        resultIds.Add(id);
                    }
            
                }

            }
            catch (Exception ex)
            {
                User_Handler.WriteLine("Error in Transaction : "+ex.ToString());
                throw ex;
            }
            finally
            {
                trans.Commit();

            }


            return resultIds;
        }


        /// <summary>
        /// Find Block In modelspace by Handle separated by commas.
        /// If handle is not found in database, time will not be wasted and prompt message will be printed in editor
        /// </summary>
        /// <param name="handlesData"></param>
        /// <returns></returns>
        public static List<ObjectId> FindBlockByHandle(string handlesData)
        {
            List<ObjectId> resultIds = new List<ObjectId>();
            // Empty or whitespace input returns an empty list before any transaction is started or
            // the editor is touched.
            if (string.IsNullOrWhiteSpace(handlesData)) return resultIds;
            Database db = HostApplicationServices.WorkingDatabase;
            Transaction trans = db.TransactionManager.StartTransaction();
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            ObjectId BlockTableId = db.BlockTableId;
            // Maps each requested handle value to a flag: 0 when it was not seen in model space, 1
            // when it was. Repeated handles in the input collapse into one key.
            Dictionary<long, int> handleExistence = new Dictionary<long, int>();


            // Every character other than letters, digits and commas is removed. "1A3, 2F" becomes
            // "1A3,2F", which parses to 419 and 47. Separators other than commas join their
            // neighbours into one token, so "1A3;2F" becomes "1A32F".
            handlesData = Regex.Replace(handlesData, @"[^a-zA-Z0-9,]", "");
            var splitted = handlesData.Split(new char[] { ',' });

            foreach (var item in splitted)
            {
                try
                {
                    // Each token is parsed as hexadecimal. A token that is not valid hex, such as
                    // "ZZ", is reported as an input error and skipped, and the rest still run.
                    long handleValue = Convert.ToInt64(item.Trim(), 16);
                    handleExistence[handleValue] = 0;

                }
                catch
                {
                    ed.WriteMessage($"Input Error : {item}");

                }

            }




            try
            {
                BlockTable blockTable = trans.GetObject(BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord blkTableRec = trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                // Every object in model space is checked, not only block references. Any entity
                // whose handle was requested is returned.
                foreach (var id in blkTableRec)
                {
                    var objForHandle = trans.GetObject(id, OpenMode.ForRead) as Entity;

                    //handle integer value
                    //is in the dictionary
                    if (handleExistence.ContainsKey(objForHandle.Handle.Value))
                    {
                        resultIds.Add(id);
                        //mark it as found
                        handleExistence[objForHandle.Handle.Value] = 1;
                    }
                }

                // Prints one line per requested handle: the handle as upper-case hex, left-aligned
                // in 10 characters, followed by Found or Not Found.
                foreach (var item in handleExistence.Keys)
                {
                    var info = handleExistence[item] > 0 ? "Found" : "Not Found";
                    ed.WriteMessage($"\n{item.ToString("X"),-10} : {info}");
                }

                ed.WriteMessage("\n");
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nError in Transaction : " + ex.ToString()+"\n");
                throw ex;
            }
            finally
            {
                trans.Commit();

            }

            return resultIds;
        }

        /// <summary>
        /// Find blocks by value of attribute reference
        /// </summary>
        /// <param name="attName">value of attribute reference</param>
        /// <param name="test">test lamdba function provides option for passing value.
        /// also item value must be return true for buildin the list</param>
        /// <returns>list of objectids</returns>
        public static List<ObjectId> FindBlockByAttribute(string attName, Predicate<string> test)
        {
            // Each model-space reference supplies a value: first the attribute whose tag matches
            // attName, and if there is none, the dynamic property of that name. Only references
            // whose normalised value passes the predicate are returned.
            Database db = HostApplicationServices.WorkingDatabase;
            Transaction trans = db.TransactionManager.StartTransaction();
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            List<ObjectId> resultIds = new List<ObjectId>();
            Dictionary<string, int> attValueCount = new Dictionary<string, int>();
            try
            {
                foreach (var id in GetBlocksInModelSpace() ?? new ObjectId[0])
                {

                    var attValue = GetAttribute(id, attName);
                    if (attValue == null)
                    {
                        // GetDynamicProperty returns an empty string rather than null when nothing
                        // matches. A reference with neither the attribute nor the property
                        // therefore reaches the predicate with an empty value instead of being
                        // skipped.
                        attValue = GetDynamicProperty(id, attName);
                        if (attValue == null) continue;
                    }

                    // The predicate always receives the value trimmed and upper-cased, so " abc "
                    // is tested as "ABC".
                    attValue = attValue.Trim().ToUpper();

                    if (test(attValue))
                    {
                        resultIds.Add(id);
                        // Counts how many selected references share each normalised value, for the
                        // summary printed below.
                        attValueCount[attValue] = attValueCount.ContainsKey(attValue) ? attValueCount[attValue] + 1 : 1;
                    }

                }

                //order your attributeCountDict
                ed.WriteMessage(resultIds.Count + " Entity Selected.");
                // The distinct values are sorted with the default string comparer. Each one is
                // printed right-aligned in 20 characters, then ';', then its count left-aligned in
                // 20 characters. The WriteMessage calls add no line breaks between entries.
                var sortedAttValues = attValueCount.Keys.ToList();
                sortedAttValues.Sort();

                foreach (var item in sortedAttValues)
                {
                    ed.WriteMessage($"{item,20};{attValueCount[item],-20}");
                }

            }
            catch (Exception ex)
            {
                ed.WriteMessage("Error in Transaction : " + ex.ToString());
                throw ex;
            }
            finally
            {
                trans.Commit();

            }

            return resultIds;
        }

        /// <summary>
        /// Find blocks by value of attribute reference
        /// </summary>
        /// <param name="attName">value of attribute reference</param>
        /// <param name="regex">pattern that the item value must match for building the list</param>
        /// <returns>list of objectids</returns>
        public static List<ObjectId> FindBlockByAttribute(string attName, Regex regex)
        {
            // Follows the same flow as the predicate overload: attribute first, then dynamic
            // property, then normalisation and counting. The test is a regex match instead.
            Database db = HostApplicationServices.WorkingDatabase;
            Transaction trans = db.TransactionManager.StartTransaction();
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            List<ObjectId> resultIds = new List<ObjectId>();
            Dictionary<string, int> attValueCount = new Dictionary<string, int>();
            try
            {
                foreach (var id in GetBlocksInModelSpace() ?? new ObjectId[0])
                {

                    var attValue = GetAttribute(id, attName);
                    if (attValue == null)
                    {
                        attValue = GetDynamicProperty(id, attName);
                        if (attValue == null) continue;
                    }

                    attValue = attValue.Trim().ToUpper();

                    // The regex runs on the trimmed, upper-cased value. "^P-\d+$" therefore
                    // matches an attribute text of " p-12 ", which has become "P-12".
                    if (regex.IsMatch(attValue))
                    {
                        resultIds.Add(id);
                        attValueCount[attValue] = attValueCount.ContainsKey(attValue) ? attValueCount[attValue] + 1 : 1;
                    }

                }

                //order your attributeCountDict
                ed.WriteMessage(resultIds.Count + " Entity Selected.");
                var sortedAttValues = attValueCount.Keys.ToList();
                sortedAttValues.Sort();

                foreach (var item in sortedAttValues)
                {
                    ed.WriteMessage($"{item,20};{attValueCount[item],-20}");
                }

            }
            catch (Exception ex)
            {
                ed.WriteMessage("Error in Transaction : " + ex.ToString());
                throw ex;
            }
            finally
            {
                trans.Commit();

            }

            return resultIds;
        }



        /// <summary>
        /// Returns sub List From Source List. Whether its condition is satisfied falseor is not
        /// </summary>
        /// <param name="source"></param>
        /// <param name="test">negative or positive condition for listing elements
        /// </param>
        /// <returns></returns>
        public static List<ObjectId> FilterBlocks(List<ObjectId> source,Func<ObjectId,bool> test)
        {
            var resultingList = new List<ObjectId>();

            // A null or empty source returns a new empty list without calling test.
            if (source == null || source.Count == 0) return resultingList;

            foreach (var id in source)
            {

                //if that test function returns true, this id is submitted in source List
                if (test(id))
                {
                    // The order of the source list is kept, and duplicate ids in the source stay
                    // duplicated.
                    resultingList.Add(id);
                }

            }



            return resultingList;
        }

        /// <summary>
        /// Used to filter blocks as LayerName in the pattern
        /// </summary>
        /// <param name="patterns">List of patterns that is used for establishing the regex condition</param>
        /// <returns></returns>
        /// 
        public static Func<ObjectId, bool> FilterByLayer(List<Regex> patterns)
        {

            // Returns a closure for FilterBlocks. The working database is read each time the
            // closure runs, not when FilterByLayer is called.
            return id =>
            {
                Database db = HostApplicationServices.WorkingDatabase;
                var layer = Layer_Handler.GetLayer(db, id);
                // An entity whose layer cannot be resolved to a non-blank name is rejected.
                if (string.IsNullOrWhiteSpace(layer)) return false;



                // The entity passes if any pattern matches its layer name. Matching is
                // case-sensitive unless a pattern was built with IgnoreCase.
                return patterns.Find(p => p.IsMatch(layer)) != null;
            };

        }




        /// <summary>
        /// Place a new instance of BlockFile in the current database
        /// </summary>
        /// <param name="btrId">objectId of SymbolTableRecord of Block</param>
        /// <param name="transMat">transformation matrix</param>
        /// <returns></returns>
        public static ObjectId InsertBlockReference(ObjectId btrId,
            Matrix3d transMat)
        {
            // Creates a reference to the given definition in model space, placed by transMat. Its
            // attribute references are added from the definition. Returns ObjectId.Null if
            // anything fails.
            var insertedId = ObjectId.Null;
            Database destDb = btrId.Database;

            Transaction trans = destDb.TransactionManager.StartTransaction();
            try
            {
                var blkRec = trans.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;

                BlockTable bt = trans.GetObject(
                  HostApplicationServices.WorkingDatabase.BlockTableId,
                  OpenMode.ForRead) as BlockTable;

                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(
                    bt[BlockTableRecord.ModelSpace],
                  OpenMode.ForRead);
                // The reference starts at the origin with the definition's unit factor as its
                // scale, so a block drawn in other units is converted to drawing units. The matrix
                // then moves, rotates and scales it from there.
                BlockReference br = new BlockReference(Point3d.Origin, btrId);

                br.ScaleFactors = new Scale3d(br.UnitFactor);

                br.TransformBy(transMat);

                // Model space is opened for read and only upgraded to write just before the new
                // entity is appended.
                btr.UpgradeOpen();

                insertedId = btr.AppendEntity(br);
                trans.AddNewlyCreatedDBObject(br, true);
                // Must come after AppendEntity and AddNewlyCreatedDBObject.
                // SyncAttributeReferences opens the new reference by id in a nested transaction,
                // which only works once the reference is in the database.
                SyncAttributeReferences(insertedId);
                // Refreshes the anonymous definitions that dynamic block references use, so they
                // match their definition.
                blkRec.UpdateAnonymousBlocks();

            }
            catch
            {
                // Any exception becomes a null id. The finally block still commits whatever was
                // done before the failure.
                return ObjectId.Null;
            }
            finally
            {
                trans.Commit();


            }


            return insertedId;
        }


        /// <summary>
        /// Set String Value to normal attribute or dynamic attribute
        /// </summary>
        /// <param name="blkRefId"></param>
        /// <param name="attName"></param>
        /// <param name="attValue"></param>
        public static void SetVisibilityProperty(ObjectId blkRefId, string attName, string attValue)
        {

            // Only dynamic references are changed, and only properties that are not read-only and
            // whose name matches exactly. The text is compared case-insensitively with each
            // allowed value. The matching allowed value object is assigned, not the string, so the
            // property gets a value of its own type.
            Database db = blkRefId.Database;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(blkRefId, OpenMode.ForWrite) as BlockReference;
                if (br.IsDynamicBlock)
                {
                    var dynPropSet = br.DynamicBlockReferencePropertyCollection;
                    foreach (DynamicBlockReferenceProperty dynProp in dynPropSet)
                    {
                        if (dynProp.ReadOnly)
                        {
                            continue;

                        }

                        if (dynProp.PropertyName == attName)
                        {
                            var allowedValues = dynProp.GetAllowedValues();
                            foreach (var item in allowedValues)
                            {
                                // If no allowed value equals attValue, the property keeps its
                                // current value and no error is raised.
                                if (item.ToString().Equals(attValue, System.StringComparison.InvariantCultureIgnoreCase))
                                {
                                    dynProp.Value = item;
                                }
                            }
                        }
                    }
                }

                trans.Commit();

            }
        }


        /// <summary>
        /// Set String Value to Dynamic Attribute
        /// </summary>
        /// <param name="blkRefId">block reference Id</param>
        /// <param name="attName">attribute name</param>
        /// <param name="attValue">attribute value</param>
        public static void SetDynamicProperty(ObjectId blkRefId, string attName, double attValue)
        {

            // Sets the first writable dynamic property whose name matches exactly to a double. The
            // reference is opened for read and upgraded only when a match is found, so a reference
            // without a match is never opened for write.
            Database db = blkRefId.Database;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                if (br.IsDynamicBlock)
                {
                    var dynPropSet = br.DynamicBlockReferencePropertyCollection;
                    foreach (DynamicBlockReferenceProperty dynProp in dynPropSet)
                    {
                        if (dynProp.ReadOnly)
                        {
                            continue;

                        }


                        if (dynProp.PropertyName == attName)
                        {
                            br.UpgradeOpen();
                            // The property must accept a double. A property that does not raises
                            // an exception out of this method.
                            dynProp.Value = attValue;
                            break;
                        }


                    }



                }

                trans.Commit();

            }
        }

        /// <summary>
        /// Get Dynamic Property from dynamic block
        /// </summary>
        /// <param name="blkRefId"></param>
        /// <param name="attName"></param>
        /// <returns></returns>
        public static string GetDynamicProperty(ObjectId blkRefId, string attName)
        {

            // Returns the named dynamic property's value as text. It returns an empty string,
            // never null, when the reference is not dynamic or no property has that name.
            Database db = blkRefId.Database;
            string attValue = string.Empty;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;


                if (br.IsDynamicBlock)
                {
                    var dynPropSet = br.DynamicBlockReferencePropertyCollection;

                    foreach (DynamicBlockReferenceProperty dynProp in dynPropSet)
                    {
                        if (dynProp.PropertyName == attName)
                        {
                            attValue = $"{dynProp.Value}";

                            // A blank value does not stop the search, so a later property with the
                            // same name and a non-blank value replaces it.
                            if (!string.IsNullOrWhiteSpace(attValue))
                            {
                                break;
                            }

                        }
                    }

                }

                trans.Commit();

            }

            return attValue;


        }


        /// <summary>
        /// Refreshes the anonymous definitions of the block that the reference currently uses, so
        /// they show changes made to that definition.
        /// </summary>
        public static void SyncDynamicProperty(ObjectId blkRefId)
        {

            Database db = blkRefId.Database;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                var blkRec = trans.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                blkRec.UpdateAnonymousBlocks();

                trans.Commit();

            }
        }

        /// <summary>
        /// Copy all readable/writable dynamic properties from the block that object id is passed to the first argument
        /// to the block that object id is passed to the second argument
        /// </summary>
        /// <param name="fromBlockRefId"></param>
        /// <param name="toBlockRefId"></param>
        public static void CopyDynamicProperties(ObjectId fromBlockRefId, ObjectId toBlockRefId)
        {

            // Both ids are opened in the source's database, so they must belong to the same
            // database. Nothing is copied unless both are dynamic block references.
            Database db = fromBlockRefId.Database;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var fromBr = trans.GetObject(fromBlockRefId, OpenMode.ForRead) as BlockReference;
                var toBr = trans.GetObject(toBlockRefId, OpenMode.ForWrite) as BlockReference;

                if (fromBr != null && toBr != null)
                {
                    if (fromBr.IsDynamicBlock && toBr.IsDynamicBlock)
                    {


                        var fromProperties = fromBr.DynamicBlockReferencePropertyCollection;
                        var toProperties = toBr.DynamicBlockReferencePropertyCollection;

                        foreach (DynamicBlockReferenceProperty fromProp in fromProperties)
                        {

                            foreach (DynamicBlockReferenceProperty toProp in toProperties)
                            {
                                // Properties are paired by identical name and units type, and only
                                // writable targets are assigned. For example, a distance property
                                // is never copied onto an angle property of the same name.
                                if (fromProp.PropertyName == toProp.PropertyName
                                    &&
                                    fromProp.UnitsType == toProp.UnitsType
                                    &&
                                    toProp.ReadOnly == false)
                                {


                                    try
                                    {
                                        // A value the target refuses is skipped without notice, so
                                        // the copy may be partial.
                                        toProp.Value = fromProp.Value;
                                    }
                                    catch (System.Exception)
                                    {
                                    }


                                }
                            }




                        }



                    }
                }

                trans.Commit();

            }




        }






        /// <summary>
        /// Get Block ObjectId by name
        /// </summary>
        /// <param name="blkName">name of block</param>
        /// <returns></returns>
        public static ObjectId GetBlockDefinition(string blkName)
        {
            // Looks the name up in the block table of the active document's database. The result
            // is ObjectId.Null when no definition of that name exists.
            ObjectId blkDefId = ObjectId.Null;
            Document doc = Application.DocumentManager.MdiActiveDocument;


            Database db = doc.Database;

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable blkTable = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (blkTable.Has(blkName))
                {
                    blkDefId = blkTable[blkName];

                }
                else
                {

                    blkDefId = ObjectId.Null;
                }


                trans.Commit();

            }

            return blkDefId;

        }


        /// <summary>
        /// Load  BTR and insert if doesnt exsist
        /// </summary>
        /// <param name="directory">Directory where file place in</param>
        /// <param name="blkName">Name of the block as filename.dwg</param>
        /// <returns>ObjectId Of BlockTableRecord</returns>
        public static ObjectId LoadBlockDefinition(string directory, string blkName)
        {
            //check to see if exsist
            var id = GetBlockDefinition(blkName);
            // An existing definition with this name is reused, and the disk is not searched.
            if (id != ObjectId.Null) return id;

            //file is not in database. 
            //we have to search for directory locally/
            var filePath = File_Handler.FindFile(directory, blkName + ".dwg");

            // The file is looked for as blkName plus ".dwg", so "Valve" means "Valve.dwg". If
            // File_Handler finds nothing, the result is ObjectId.Null.
            if (string.IsNullOrWhiteSpace(filePath)) return ObjectId.Null;
            return LoadBlockDefinition(new FileInfo(filePath));
        }


        /// <summary>
        /// Open a dwg file as a side database and insert it into current dwg
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static ObjectId LoadBlockDefinition(FileInfo file)
        {

            // The block name is the file name without its extension. C:\lib\Valve.dwg defines or
            // reuses a block named "Valve".
            var blkName = Path.GetFileNameWithoutExtension(file.FullName);
            if (file.Exists)
            {
                ObjectId blkRefId = ObjectId.Null;
                Document doc = Application.DocumentManager.MdiActiveDocument;

                // The active document is locked for the whole load, as the database is changed and
                // the call may come from outside a command.
                using (doc.LockDocument())
                {




                    Database db = doc.Database;

                    // A side database is built without a default drawing and without a document,
                    // and is used only as the source for Insert.
                    using (Database tempDb = new Database(false, true))
                    {
                        using (Transaction trans = db.TransactionManager.StartTransaction())
                        {
                            BlockTable blkTable = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                            //if block with the name is in table
                            //take ObjectId
                            if (blkTable.Has(blkName))
                            {
                                blkRefId = blkTable[blkName];
                            }
                            //block does not exist. Insert dwg file;
                            else
                            {

                                // The DWG is read only when the name is not already defined, so an
                                // existing definition is never replaced by the file's content.
                                tempDb.ReadDwgFile(file.FullName, FileOpenMode.OpenForReadAndAllShare, true, null);
                                // CloseInput(true) loads everything from the file and releases it
                                // before Insert reads the side database.
                                tempDb.CloseInput(true);
                                // Insert turns the whole model space of the side database into one
                                // new definition named blkName.
                                blkRefId = db.Insert(blkName, tempDb, true);


                            }


                            trans.Commit();

                        }
                    }
                }







                return blkRefId;


            }

            return ObjectId.Null;

        }

        /// <summary>
        /// Load the block definitions used in the modelspace of a dwg file using WblockCloneObjects
        /// </summary>
        /// <param name="file"></param>
        public static void LoadBlockDefinitionsInsideFile(FileInfo file)
        {

            // A missing file returns at once and nothing changes.
            if (!file.Exists) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;

            using (doc.LockDocument()) {


                ObjectIdCollection idCollection = new ObjectIdCollection();


                Database db = doc.Database;

                using (Database tempDb = new Database(false, true)) {


                    // The file is read into a side database. Its model space is scanned for the
                    // definitions its block references use.
                    tempDb.ReadDwgFile(file.FullName, FileOpenMode.OpenForReadAndAllShare, true, null);

                    using (Transaction trans = tempDb.TransactionManager.StartTransaction()) {
                        BlockTable blkTable = trans.GetObject(tempDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord blkRec = trans.GetObject(blkTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                        //iterate in modelspace
                        foreach (ObjectId objid in blkRec) {
                            var br = trans.GetObject(objid, OpenMode.ForRead) as BlockReference;
                            if (br == null) continue;
                            // DynamicBlockTableRecord is used so that a dynamic reference points
                            // to its source definition rather than to an anonymous copy.
                            var btr = trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                            //if block is anonymous dynamic block
                            //then pass it.
                            if (btr.IsLayout || btr.IsAnonymous || btr.IsFromExternalReference) {
                                // Layouts, anonymous definitions and external references are not
                                // copied. Only named definitions are collected.
                                continue;
                            }
                            // Otherwise clone it
                            idCollection.Add(btr.ObjectId);
                        }
                        trans.Commit();
                    }
                    //store the cloned version of the blocks in the current AutoCad session
                    tempDb.CloseInput(true);

                    // Cloning runs only when at least one definition was collected.
                    // DuplicateRecordCloning.Ignore keeps any definition that already exists by
                    // name in the current drawing, so the file cannot overwrite it.
                    if(idCollection.Count>0) {
                        IdMapping im = new IdMapping();
                        tempDb.WblockCloneObjects(idCollection, db.BlockTableId, im, DuplicateRecordCloning.Ignore, false);
                    }

                }

            }



            
        }



        /// <summary>
        /// Clone block
        /// </summary>
        /// <param name="blockReferenceId"></param>
        /// <param name="transform"></param>
        /// <returns></returns>
        public static ObjectId CloneBlockReferencesInSpace(ObjectId blockReferenceId, Matrix3d? transform = null)
        {
            ObjectId insertedId = ObjectId.Null;
            // A null transform becomes the identity matrix, so the copy lands exactly on top of
            // the original.
            Matrix3d matrix = transform == null ? Matrix3d.Identity : transform.Value;
            using (var trans = blockReferenceId.Database.TransactionManager.StartTransaction())
            {
                BlockReference br = trans.GetObject(blockReferenceId, OpenMode.ForRead) as BlockReference;
                if (br != null)
                {
                    // The copy goes into the same space (model space, paper space or block) that
                    // owns the original.
                    ObjectId spaceId = br.OwnerId;
                    IdMapping im = new IdMapping();
                    ObjectIdCollection ids = new ObjectIdCollection(new ObjectId[] { blockReferenceId });


                    //deep clone br and append it to space id.
                    //clonning its all childrens. For dynamic block.

                    blockReferenceId.Database.DeepCloneObjects(ids, spaceId, im, false);

                    // DeepCloneObjects maps the reference and its children, such as attribute
                    // references. Only the cloned pairs that open as block references are
                    // transformed.
                    foreach(IdPair idp in im)
                    {
                        if (idp.IsCloned == true)
                        {
                            var inserted = trans.GetObject(idp.Value, OpenMode.ForWrite) as BlockReference;
                            if (inserted == null) continue;
                            // If several cloned block references were mapped, the id of the last
                            // one seen is returned.
                            insertedId = idp.Value;
                            inserted.TransformBy(matrix);
                        }
                    }

                    
                }

                trans.Commit();

            }



            return insertedId;
        }

        /// <summary>
        /// Place a block instance that is located on modelspace on specific place
        /// same with given block
        /// </summary>
        /// <param name="oldBlockRefId">id of block that is on ms</param>
        /// <param name="newBlockDefId"> the block that we want to insert</param>
        /// <returns></returns>
        public static ObjectId PlaceBlockBasedOnExistingBlock(ObjectId oldBlockRefId, ObjectId newBlockDefId)
        {
            // Either null id returns ObjectId.Null before any transaction is started.
            if (oldBlockRefId == ObjectId.Null) return ObjectId.Null;
            if (newBlockDefId == ObjectId.Null) return ObjectId.Null;
            ObjectId insertedId;
            Database db = HostApplicationServices.WorkingDatabase;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var oldBlkRef = trans.GetObject(oldBlockRefId, OpenMode.ForWrite) as BlockReference;

                //insert block - clone block reference - apply transform - append to ms
                var blkRefInserted = new BlockReference(new Point3d(), newBlockDefId);
                // Applying the old reference's full block transform gives the new reference the
                // same position, rotation, scale and normal.
                blkRefInserted.TransformBy(oldBlkRef.BlockTransform);
                // The layer is copied as well. The old reference stays in the drawing and is not
                // erased.
                blkRefInserted.Layer = oldBlkRef.Layer;
                BlockTable bt = trans.GetObject(
                   db.BlockTableId,
                  OpenMode.ForRead) as BlockTable;
                // The new reference is always appended to model space, whatever space holds the
                // old one.
                using (BlockTableRecord btr = (BlockTableRecord)trans.GetObject(
                    bt[BlockTableRecord.ModelSpace],
                  OpenMode.ForWrite))
                {
                    insertedId = btr.AppendEntity(blkRefInserted);                    
                    trans.AddNewlyCreatedDBObject(blkRefInserted, true);                    
                }


                //fill attribute map
                Dictionary<string, string> attMap = new Dictionary<string, string>();
                foreach (ObjectId item in oldBlkRef.AttributeCollection)
                {
                    var att = (AttributeReference)trans.GetObject(item, OpenMode.ForWrite);
                    // When the old reference has duplicate tags, the first one seen supplies the
                    // value.
                    if (attMap.ContainsKey(att.Tag) == false)
                        attMap.Add(att.Tag, att.TextString);
                }

                //create attribute references of new block reference
                var attDefClass = RXObject.GetClass(typeof(AttributeDefinition));
                var newBlkRec = trans.GetObject(blkRefInserted.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                if (newBlkRec.HasAttributeDefinitions)
                {
                    foreach (ObjectId item in newBlkRec)
                    {
                        if (item.ObjectClass.IsDerivedFrom(attDefClass))
                        {
                            var attDef = trans.GetObject(item, OpenMode.ForRead) as AttributeDefinition;
                            // Constant definitions are skipped because their text lives in the
                            // definition and they get no attribute reference.
                            if (!attDef.Constant)
                            {
                                var attRef = new AttributeReference();
                                // The attribute is placed by the old reference's transform, which
                                // equals the new reference's transform since it was applied above.
                                attRef.SetAttributeFromBlock(attDef, oldBlkRef.BlockTransform);
                                blkRefInserted.AttributeCollection.AppendAttribute(attRef);
                                // Values are carried over only for tags that match exactly, case
                                // included. Tags that exist only in the new block keep their
                                // default text.
                                if (attMap.ContainsKey(attRef.Tag))
                                {
                                    attRef.TextString = attMap[attRef.Tag];
                                }
                                trans.AddNewlyCreatedDBObject(attRef, true);
                            }
                        }
                    }
                }


                //main logic;
                //try to find att def in new block;
                //if att def exist in old block
                //create new attribute ref in new block
                //pass textstring





                trans.Commit();
            }

            return insertedId;


        }


        public static ObjectId CreateBlockTableRecord(Database db, string name, Entity[] entities,
            UnitsValue unit)
        {
            ObjectId output = ObjectId.Null;
            // An empty entity array returns ObjectId.Null and creates nothing.
            if (entities.Length == 0) return output;


            using (var trans = db.TransactionManager.StartTransaction())
            {


                BlockTable bt = trans.GetObject(
                   HostApplicationServices.WorkingDatabase.BlockTableId,
                   OpenMode.ForRead) as BlockTable;

                // If the name already exists, the existing definition's id is returned. The given
                // entities are then not added anywhere.
                if (bt.Has(name))
                {
                    BlockTableRecord blkRec;

                    blkRec = trans.GetObject(bt[name],OpenMode.ForRead) as BlockTableRecord;
                    output = blkRec.ObjectId;


                }
                else
                {
                    // The new definition gets the given name and units. The entities must be new
                    // objects that are not yet in a database, because each is appended to the
                    // definition.
                    BlockTableRecord btrDef = new BlockTableRecord();
                    btrDef.Name = name;
                    btrDef.Units = unit;

                    // The block table is upgraded to write only on this branch, just before the
                    // new record is added.
                    bt.UpgradeOpen();
                    //create new blkrec and add it into block table
                    output = bt.Add(btrDef);

                    //object commited do db
                    trans.AddNewlyCreatedDBObject(btrDef, true);

                    foreach (Entity entry in entities)
                    {
                        btrDef.AppendEntity(entry);
                        trans.AddNewlyCreatedDBObject(entry, true);
                    }

                }

                trans.Commit();
            }





            return output;



        }

        public static ObjectId CreateBlockTableRecord(Database db, string name, Entity[] entities,
            string[] attributes, int text_height=5)
        {

            // Like the overload above, but each tag in attributes also becomes an attribute
            // definition, and no units are set on the new definition.
            ObjectId output = ObjectId.Null;
            if (entities.Length == 0) return output;


            using (var trans = db.TransactionManager.StartTransaction())
            {


                BlockTable bt = trans.GetObject(
                   HostApplicationServices.WorkingDatabase.BlockTableId,
                   OpenMode.ForRead) as BlockTable;


                if (bt.Has(name))
                {
                    var blkRec = trans.GetObject(bt[name], OpenMode.ForRead) as BlockTableRecord;
                    // Returning from inside the using block disposes the transaction without
                    // committing it. Nothing was changed on this path.
                    return blkRec.ObjectId;



                }
                else
                {
                    BlockTableRecord btrDef = new BlockTableRecord();
                    btrDef.Name = name;

                    bt.UpgradeOpen();
                    //create new blkrec and add it into block table
                    output = bt.Add(btrDef);

                    //object commited do db
                    trans.AddNewlyCreatedDBObject(btrDef, true);

                    foreach (Entity entry in entities)
                    {
                        btrDef.AppendEntity(entry);
                        trans.AddNewlyCreatedDBObject(entry, true);
                    }


                    foreach (string attribute in attributes)
                    {
                        AttributeDefinition attdef = new
                           AttributeDefinition();
                        // Each attribute definition gets the given text height, 5 by default, and
                        // keeps its default position.
                        attdef.Height = text_height;
                        attdef.Tag = attribute;

                        // Each attribute's layer comes from Layer_Handler.GetLayer using a fixed
                        // prefix followed by the tag, so every tag gets its own layer name.
                        attdef.Layer = Layer_Handler.GetLayer(db, "TELROLOR_BLK_ATT_" + attribute);
                        btrDef.AppendEntity(attdef);
                        trans.AddNewlyCreatedDBObject(attdef, true);
                    }


                }

                trans.Commit();
            }



            return output;
        }

        public static void SyncAttributeReferences(ObjectId brfId)
        {

            Database db = brfId.Database;


            using (var trans = db.TransactionManager.StartTransaction())
            {
                // Adds the attribute references a reference lacks. It never removes extra ones;
                // SyncAttributeReference also removes them.
                var brf = trans.GetObject(brfId,OpenMode.ForWrite) as BlockReference;

                if (brf == null)
                {
                    return;
                }

                //appendattributedef
                var attDefClass = RXObject.GetClass(typeof(AttributeDefinition));

                var blockDef = trans.GetObject(brf.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId item in blockDef)
                {
                    if (item.ObjectClass.IsDerivedFrom(attDefClass))
                    {
                        var obj = trans.GetObject(item,OpenMode.ForRead);
                        if(obj is AttributeDefinition) {
                            AttributeDefinition attdef = obj as AttributeDefinition;
                            // A reference is created only for a non-constant definition whose tag
                            // no live (not erased) attribute reference already uses. Calling this
                            // twice therefore adds nothing the second time.
                            if(!attdef.Constant && !brf.AttributeCollection.Cast<ObjectId>().Any(id => !id.IsErased && ((AttributeReference)trans.GetObject(id, OpenMode.ForRead)).Tag == attdef.Tag)) {
                                using(var attref=new AttributeReference()) {
                                    attref.SetAttributeFromBlock(attdef,brf.BlockTransform);
                                    // The position is set again from the definition's position
                                    // under the block transform, after SetAttributeFromBlock has
                                    // run.
                                    attref.Position = attdef.Position.TransformBy(brf.BlockTransform);
                                    // The new attribute starts with the definition's default text.
                                    attref.TextString=attdef.TextString;
                                    brf.AttributeCollection.AppendAttribute(attref);
                                    trans.AddNewlyCreatedDBObject(attref,true);
                                }

                            }

                        }
                    }
                }


                trans.Commit();

            }

        }



        /// <summary>
        /// using frommid = objectId of blkref that contains attribute
        /// using toid = objectid of blkref that ll place values to its attributes, based on equality of tags 
        /// </summary>
        /// <param name="fromid"></param>
        /// <param name="toid"></param>
        public static void CopyAttributeValue(ObjectId fromid, ObjectId toid)
        {
            // Copies text from source attributes to target attributes that have the same tag.
            // Target tags missing from the source are left as they are.
            var attDict = GetAttDict(fromid);
            // A null dictionary means the source is not a block reference or could not be read, so
            // the target is not touched.
            if (attDict == null) return;
            OverWriteAttDict(toid, attDict);





        }

        private static void OverWriteAttDict(ObjectId id, Dictionary<string, string> attDict)
        {
            Database db = id.Database;
            // Ids that are not block references ("INSERT") are ignored.
            if (id.ObjectClass.DxfName != "INSERT") return;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                var attCollection = br.AttributeCollection;

                foreach (ObjectId item in attCollection)
                {
                    var att = trans.GetObject(item, OpenMode.ForRead) as AttributeReference;

                    // Tags are looked up in the dictionary, whose keys are compared exactly, case
                    // included.
                    if (attDict.ContainsKey(att.Tag.Trim()))
                    {
                        att.UpgradeOpen();
                        att.TextString = attDict[att.Tag];
                        att.DowngradeOpen();

                    }
                }




                trans.Commit();
            }



            return;

        }


        private static Dictionary<string, string> GetAttDict(ObjectId id)
        {
            Dictionary<string, string> output = new Dictionary<string, string>();
            Database db = id.Database;
            // Returns null, not an empty dictionary, when the id is not a block reference.
            if (id.ObjectClass.DxfName != "INSERT") return null;
            try
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    var br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                    var attCollection = br.AttributeCollection;

                    foreach (ObjectId item in attCollection)
                    {
                        var att = trans.GetObject(item, OpenMode.ForRead) as AttributeReference;

                        if (att != null)
                        {
                            // Dictionary.Add throws on a repeated tag. That exception is caught
                            // below, so a reference with duplicate tags yields null.
                            output.Add(att.Tag, att.TextString);
                        }
                    }


                    trans.Commit();
                }
            }
            catch
            {
                return null;
            }



            return output;

        }

        /// <summary>
        /// Get Hash Code of Dynamic Properties of Object.
        /// All property values are added with the ascending alphabetic order.
        /// </summary>
        /// <param name="br"></param>
        /// <returns></returns>
        public static int GetDynamicBlockHashCode(BlockReference br)
        {
            //property name -Value value
            List<Tuple<string, string>> list = new List<Tuple<string, string>>();

            // Only writable properties count toward the hash. Read-only ones, such as computed
            // values, are left out.
            if (br != null && br.IsDynamicBlock)
            {
                var dynPropSet = br.DynamicBlockReferencePropertyCollection;
                foreach (DynamicBlockReferenceProperty prop in dynPropSet)
                {
                    if (prop.ReadOnly == true)
                    {
                        continue;

                    }

                    
                    var tuple = new Tuple<string, string>(prop.PropertyName, prop.Value.ToString());
                    list.Add(tuple);



                }

            }
            else
            {
                // A null or non-dynamic reference raises an exception instead of returning a hash.
                throw new Exception();
            }

            // Tuples sort by property name, then by value, so the hash does not depend on the
            // order of the property collection.
            list.Sort();

            // Classic 17/23 combining. For a single pair with name hash n and value hash v, the
            // result is (17*23 + n)*23 + v. It wraps around on overflow in the default unchecked
            // context.
            int hash = 17;
            foreach (Tuple<string,string> t in list)
            {
                hash = hash * 23 + (t.Item1 != null ? t.Item1.GetHashCode() : 0);
                hash = hash * 23 + (t.Item2 != null ? t.Item2.GetHashCode() : 0);

            }

            return hash;
        }


        /// <summary>
        /// Should be used only for blkRecords and blkIds
        /// </summary>
        /// <param name="id"></param>
        /// <param name="isReference">block id</param>
        /// <returns></returns>
        public static string GetBlockName(ObjectId id, bool isReference = true)
        {
            // Returns an empty string, not null, for a null id, an id without a database, or an
            // object of the wrong kind.
            string s = string.Empty;

            if (id == ObjectId.Null) return s;

            Database db = id.Database;

            if (db == null) return s;

            using (var trans = db.TransactionManager.StartTransaction())
            {


                if (isReference)
                {

                    //get blkRef
                    var blkRef = trans.GetObject(id, OpenMode.ForRead) as BlockReference;

                    if (blkRef != null)
                    {
                        BlockTableRecord blkRec = null;
                        // Dynamic references and references to anonymous definitions (names
                        // starting with '*') are resolved through DynamicBlockTableRecord. A
                        // reference to "*U7" created from a dynamic block then reports that
                        // block's own name.
                        if (blkRef.IsDynamicBlock||blkRef.Name.StartsWith("*"))
                        {
                            blkRec = trans.GetObject(blkRef.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        }
                        else
                        {
                            blkRec = trans.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        }

                        s = blkRec == null ? "" : blkRec.Name;
                    }

                }
                else
                {
                    // With isReference false, the id itself must be a block table record, and its
                    // name is returned directly.
                    var blkRec = trans.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    s = blkRec == null ? "" : blkRec.Name;

                }




                trans.Commit();
            }


            return s;


        }
        
        //get position of block reference
        public static Point3d? GetBlockPosition(ObjectId id)
        {
            Point3d? p = null;
            if (id == ObjectId.Null) return p;

            Database db = id.Database;


            using (var trans = db.TransactionManager.StartTransaction())
            {
                //get blkRef
                var blkRef = trans.GetObject(id, OpenMode.ForRead) as BlockReference;

                // Returns null for a null id or for an object that is not a block reference.
                // Otherwise it returns the insertion point in world coordinates.
                if (blkRef != null) p = blkRef.Position;


                trans.Commit();
            }

            return p;


        }

        public static string GetBlockPositionString(ObjectId id)
        {
            Point3d? p = GetBlockPosition(id);
            if (p.HasValue == false) return "";
            var pp = p.Value;
            // Each coordinate is rounded with Math.Round, which rounds halves to even. (12.6, 2.5,
            // 3.5) becomes "13,2,4". A missing position gives an empty string.
            return $"{Math.Round(pp.X)},{Math.Round(pp.Y)},{Math.Round(pp.Z)}";


        }

        public static void SyncAttributeReference(ObjectId id)
        {


            // Makes the reference's attribute references match its definition exactly. It adds the
            // non-constant tags that are missing and erases references whose tags the definition
            // no longer has.
            if (id.ObjectClass.DxfName != "INSERT") return;
            Database db = id.Database;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var brf = trans.GetObject(id, OpenMode.ForRead) as BlockReference;

                if (brf == null)
                {
                    return;
                }


                // Collects the tags of the live attribute references already present. Erased ids
                // are skipped.
                List<string> existAttributes = new List<string>();
                //their att references
                foreach (ObjectId refId in brf.AttributeCollection)
                {
                    if (refId.IsErased) continue;

                    var existRef = trans.GetObject(refId, OpenMode.ForRead) as AttributeReference;

                    if (existRef == null) continue;

                    existAttributes.Add(existRef.Tag);

                }


                //tags of attribute definitions of the block
                List<string> definedAttributes = new List<string>();

                // The reference's own BlockTableRecord is used, not the dynamic source. For a
                // dynamic block that is the anonymous definition the reference displays.
                var blockDef = trans.GetObject(brf.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                if (blockDef.HasAttributeDefinitions)
                {
                    foreach (ObjectId defId in blockDef)
                    {
                        var attdef = trans.GetObject(defId, OpenMode.ForRead) as AttributeDefinition;

                        if (attdef == null) continue;


                        //our concern is noconstant attribute definition
                        if (attdef.Constant) continue;
                        // Every non-constant definition tag goes into definedAttributes, whether
                        // or not the reference had it, so the erase pass below keeps it.
                        if (existAttributes.Contains(attdef.Tag))
                        {
                            definedAttributes.Add(attdef.Tag);

                        }
                        else
                        {
                            definedAttributes.Add(attdef.Tag);
                            using (var attref = new AttributeReference())
                            {
                                attref.SetAttributeFromBlock(attdef, brf.BlockTransform);

                                attref.TextString = attdef.TextString;
                                // The reference is upgraded to write only when something is
                                // appended. A reference that is already in sync is never opened
                                // for write here.
                                brf.UpgradeOpen();
                                brf.AttributeCollection.AppendAttribute(attref);
                                trans.AddNewlyCreatedDBObject(attref, true);


                            }
                        }

                    }
                }


                // Erase pass. With definition tags A and B and reference tags B and C, A was added
                // above and C is erased here. Tags are compared case-sensitively.
                foreach (ObjectId attId in brf.AttributeCollection)
                {
                    if (attId.IsErased) continue;
                    var att = (AttributeReference)trans.GetObject(attId, OpenMode.ForRead);

                    if (!definedAttributes.Contains(att.Tag))
                    {
                        att.UpgradeOpen();
                        att.Erase();
                    }



                }



                trans.Commit();

            }



        }

        public static void AddAttributeFromBlockRef(ObjectId id,string tagName,string layername = "0")
        {
            Database db = id.Database;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) throw new ArgumentNullException("block in null");

                    // Adds the new attribute definition to the reference's block definition in a
                    // nested transaction. A missing reference or an existing tag is absorbed by
                    // the catch blocks.
                    AddAttributeFromBlockRec(br.BlockTableRecord, tagName,layername);


                }
                catch
                {

                }


                finally
                {
                    // Runs in finally, so the reference is synced even when adding the definition
                    // failed.
                    SyncAttributeReference(id);
                    trans.Commit();
                }
            }





        }

        public static void AddAttributeFromBlockRec(ObjectId id,string tagName, string layername = "0")
        {
            Database db = id.Database;
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // A non-definition id is reported through the ArgumentNullException handler
                    // below, which writes its message to the editor.
                    BlockTableRecord blkRec = trans.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (blkRec == null) throw new ArgumentNullException("block rec is null");

                    //check whether is existed;
                    foreach (ObjectId item in blkRec)
                    {
                        var attDef = trans.GetObject(item, OpenMode.ForRead) as AttributeDefinition;

                        if (attDef == null) continue;

                        // Tags are compared trimmed and case-insensitively, so " tag1" counts as
                        // "TAG1". A tag that exists already stops the method with a message.
                        if (attDef.Tag.ToUpper().Trim() == tagName.ToUpper().Trim())
                            throw new ArgumentNullException("tag is existed in block rec");
                    }

                    // The new definition keeps default height, position and text. Only its tag and
                    // layer are set.
                    AttributeDefinition newAtt = new AttributeDefinition();
                    newAtt.Tag = tagName;
                    newAtt.Layer = Layer_Handler.GetLayer(db, layername);
                    blkRec.UpgradeOpen();
                    blkRec.AppendEntity(newAtt);
                    trans.AddNewlyCreatedDBObject(newAtt, true);



                }
                catch(ArgumentNullException ex)
                {
                    // Only ArgumentNullException is caught here. Other exceptions leave the method
                    // after the finally block has committed.
                    ed.WriteMessage("\n"+ex.Message);
                }


                finally
                {
                    trans.Commit();
                }
            }





        }

        public static void delAttributeFromBlockRef(ObjectId id, string tagName)
        {
            Database db = id.Database;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) throw new ArgumentNullException("blk ref is null");

                    // Removes the tag from the definition first, then syncs this one reference,
                    // which erases its matching attribute reference. Other references of the same
                    // block keep theirs until they are synced.
                    delAttributeFromBlockRec(br.BlockTableRecord, tagName);
                    SyncAttributeReference(id);





                }
                catch
                {

                }


                finally
                {
                    trans.Commit();
                }
            }





        }

        public static void delAttributeFromBlockRec(ObjectId id, string tagName)
        {
            Database db = id.Database;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // A non-definition id throws inside the try and is swallowed, so the call does
                    // nothing.
                    BlockTableRecord blkRec = trans.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (blkRec == null) throw new ArgumentNullException("block rec is null");

                    //check whether is existed;
                    foreach (ObjectId item in blkRec)
                    {
                        var attDef = trans.GetObject(item, OpenMode.ForRead) as AttributeDefinition;

                        if (attDef == null) continue;

                        // Every attribute definition with the same trimmed, case-insensitive tag
                        // is erased, not just the first one.
                        if (attDef.Tag.ToUpper().Trim() == tagName.ToUpper().Trim())
                        {

                            // The record and the definition are upgraded only for the erase, then
                            // downgraded so the loop continues with read access.
                            blkRec.UpgradeOpen();
                            attDef.UpgradeOpen();
                            attDef.Erase();
                            attDef.DowngradeOpen();
                            blkRec.DowngradeOpen();

                        }
            
                    }


                }
                catch
                {

                }


                finally
                {
                    trans.Commit();
                }
            }





        }

        public static Matrix3d GetTransformationMatrix(ObjectId id)
        {
            Database db = id.Database;


            using (var trans = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br != null)
                    {
                        // The block transform maps definition coordinates to world coordinates.
                        // The finally block commits the transaction before the value is returned.
                        return br.BlockTransform;
                    }
                    else
                    {
                        // Any other kind of object raises ArgumentException, which is passed on to
                        // the caller.
                        throw new ArgumentException("ObjectId is not block refernece Id");
                    }

                }
                catch (ArgumentException ex)
                {

                    throw ex;
                }


                finally
                {
                    trans.Commit();
                }
            }



        }

        public static void EraseBlockReference(ObjectId id)
        {

            Database db = id.Database;


            using (var trans = db.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(id, OpenMode.ForWrite) as BlockReference;

                if (br != null)
                {
                    // Only block references are erased. For any other kind of object the call does
                    // nothing.
                    br.Erase(true);
                }

                trans.Commit();
            }
        }

        /// <summary>
        /// Check whether object id is a user block ref
        /// whose block table record is not ms,ps and from external ref
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool IsUserBlock(ObjectId id)
        {
            
            // A null id or an id without a database is not a user block.
            if(id==ObjectId.Null)return false;

            Database db = id.Database;
            if(db==null)return false;

            using (var trans = db.TransactionManager.StartTransaction())
            {

                try
                {
                    var blkRef = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (blkRef == null) return false;

                    var blkRec = trans.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    // References to external references are not user blocks.
                    if (blkRec == null || blkRec.IsFromExternalReference) return false;

                    //if layout blkref or ms or ps
                    if (SymbolUtilityServices.IsBlockLayoutName(blkRec.Name) || SymbolUtilityServices.IsBlockModelSpaceName(blkRec.Name) || SymbolUtilityServices.IsBlockPaperSpaceName(blkRec.Name))
                    {
                        // References whose definition has a layout, model-space or paper-space
                        // name are rejected. Any other block reference counts as a user block.
                        return false;
                    }
                }
                catch (System.Exception ex)
                {
                    User_Handler.WriteLine(ex.Message);
                }


                finally { trans.Commit(); }

            return true;
            }
            


        }
        public static string GetAttribute(ObjectId blkRefId, string attName)
        {
            // Returns null, not an empty string, when the id is null or no tag matches.
            // FindBlockByAttribute uses that null to fall back to dynamic properties.
            string val = null;
            if (blkRefId == ObjectId.Null)
            {
                return val;

            }

            Database db = blkRefId.Database;


            using (var trans = db.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;

                var attCol = br.AttributeCollection;

                foreach (ObjectId item in attCol)
                {
                    var att = trans.GetObject(item, OpenMode.ForRead) as AttributeReference;


                    // Tags are compared trimmed and case-insensitively under the current culture.
                    // The loop does not stop, so with duplicate tags the last match wins.
                    if (att.Tag.Trim().Equals(attName.Trim(), System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        val = att.TextString;
                    }

                }




                trans.Commit();
            }

            return val;


        }

        public static ObjectId[] GetBlocksInModelSpace()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // DXF group 0 "INSERT" selects block references, group 60 equal to 0 keeps only
            // visible entities, and group 410 "model" limits the selection to model space.
            TypedValue[] acTypValAr = new TypedValue[] { new TypedValue(0, "INSERT"), new TypedValue(60, 0), new TypedValue(410, "model")};
            SelectionFilter acSelFilter = new SelectionFilter(acTypValAr);

            // SelectAll searches the active document's drawing without prompting the user, so it
            // only sees the active document.
            PromptSelectionResult pResult = ed.SelectAll(acSelFilter);

            if (pResult.Status == PromptStatus.OK)
            {
                return pResult.Value.GetObjectIds();
            }
            // Returns null rather than an empty array when the selection is not OK, for example
            // when nothing matches. Callers replace it with an empty array.
            return null;

        }

        public static ObjectId[] Insert_MS_Blk_Instances(
             Tuple<Point3d, Vector3d>[] pts, string fileName)
        {


            // Inserts one reference of the DWG per entry. Each entry's point becomes the origin
            // and its vector becomes the reference's X axis.
            FileInfo targetFile = new FileInfo(fileName);
            List<ObjectId> output = new List<ObjectId>();
            foreach (var item in pts)
            {
                var loc = item.Item1;
                var normal = item.Item2;
                var zVectorDef = Vector3d.ZAxis;
                var xvector = normal;
                // The Y axis is world Z crossed with the given X. For X = (1,0,0), Y = (0,1,0);
                // for X = (0,1,0), Y = (-1,0,0). The given vector is passed on as it is.
                var yvector = zVectorDef.CrossProduct(xvector);
                var matrix = Matrix_Handler.BuildMatrix(xvector, yvector, zVectorDef, loc);

                // Only the first call reads the file. Later calls find the block by its file name
                // in the table and reuse it.
                var id = InsertBlock(targetFile, HostApplicationServices.WorkingDatabase, matrix);
                output.Add(id);

            }

            return output.ToArray();

        }
        public static List<ObjectId> Insert_MS_Blk_Instances(
             Tuple<Point3d, Vector3d>[] pts, ObjectId id)
        {


            // Same axis construction as the overload above, but it inserts an existing definition
            // by id. Failed inserts add ObjectId.Null to the output, so the output stays aligned
            // with the input array.
            List<ObjectId> output = new List<ObjectId>();
            foreach (var item in pts)
            {
                var loc = item.Item1;
                var normal = item.Item2;
                var zVectorDef = Vector3d.ZAxis;
                var xvector = normal;
                var yvector = zVectorDef.CrossProduct(xvector);
                var matrix = Matrix_Handler.BuildMatrix(xvector, yvector, zVectorDef, loc);

                var insertId = InsertBlockReference(id, matrix);
                output.Add(insertId);

            }

            return output;

        }



        /// <summary>
        /// Copy a Dwg into specific db
        /// </summary>
        /// <param name="file"></param>
        /// <param name="destDb"></param>
        /// <param name="transMat"></param>
        /// <returns></returns>
        public static ObjectId InsertBlock(FileInfo file, Database destDb, Matrix3d transMat)
        {
            // Returns ObjectId.Null when the file does not exist. Otherwise it inserts one
            // reference of the block named after the file, loading the DWG only if that name is
            // not yet in destDb.
            ObjectId blkRefId;

            using (Database tempDb = new Database(false, true))
            {
                if (file.Exists)
                {

                    using (Transaction trans = destDb.TransactionManager.StartTransaction())
                    {
                        string blkName = Path.GetFileNameWithoutExtension(file.FullName);
                        BlockTable blkTable = trans.GetObject(destDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        ObjectId blkId;

                        // An existing definition with the file's name wins, and the file's current
                        // content is not read.
                        if (blkTable.Has(blkName))
                        {
                            blkId = blkTable[blkName];
                        }
                        else
                        {
                            // The file is opened shared for reading and its model space is
                            // inserted as a new definition under the file's name.
                            tempDb.ReadDwgFile(file.FullName, FileShare.Read, true, null);
                            blkId = destDb.Insert(Path.GetFileNameWithoutExtension(file.FullName), tempDb, true);

                        }
                        // InsertBlockReference nests its own transaction inside this one and
                        // places the reference in model space.
                        blkRefId = InsertBlockReference(blkId, transMat);


                        trans.Commit();
                    }
                }
                else
                {
                    return ObjectId.Null;
                }
            }
            return blkRefId;


        }

        public static bool TryGetBlockRefHandle(ObjectId id, out string output)
        {
            Database db = id.Database;
            output = null;

            // Only a null id returns false.
            if (id == ObjectId.Null) return false;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br != null)
                {
                    var h = br.Handle;
                    output = h.ToString();
                }

                trans.Commit();
            }



            // Returns true for any non-null id. When the object is not a block reference, output
            // stays null, so callers must check output too. For a block reference, output is the
            // handle as hexadecimal text.
            return true;
        }

    }
}
