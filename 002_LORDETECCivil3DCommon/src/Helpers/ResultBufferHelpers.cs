using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Helpers
{
    internal class ResultBufferHelpers
    {
        /// <summary>
        /// Registers a specific set of application names in the RegAppTable.
        /// This method checks if the specified applications are already registered; if not, registers them.
        /// </summary>
        public static void CheckRegisteredApp()
        {
            Document doc = DocumentManager.ActiveDocument;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var appNames = DocumentManager.appNames; // Initialize a list to store the names of the registered applications.
                var regAppTable = tr.GetObject(doc.Database.RegAppTableId, OpenMode.ForRead) as RegAppTable;
                // The filter is evaluated lazily against the live table, and each name is checked
                // before it is added, so names already registered are skipped and nothing is added
                // twice.
                foreach (var name in appNames.Where(name => { return !regAppTable.Has(name); }))
                {
                    using (RegAppTableRecord regAppRecord = new RegAppTableRecord())
                    {
                        regAppRecord.Name = name;

                        // The return value is not used; this upgrades the table object already
                        // held in regAppTable to write mode, since both come from the same
                        // transaction, so Add can succeed.
                        tr.GetObject(doc.Database.RegAppTableId, OpenMode.ForWrite);
                        regAppTable.Add(regAppRecord);
                        tr.AddNewlyCreatedDBObject(regAppRecord, true);
                    }
                }
                // Commit is required; a transaction disposed without Commit rolls back the new
                // registrations.
                tr.Commit();
            }
        }

        /// <summary>
        /// Resets all previously registered applications by erasing their registrations from the RegAppTable.
        /// This is typically used for clean-up operations where the application's data is no longer needed.
        /// </summary>
        public static void ResetRegisteredApps()
        {

            Document doc = DocumentManager.ActiveDocument;
            var appNames = DocumentManager.appNames;
            // Works inside the caller's top transaction and never commits; the erasures only take
            // effect once the caller commits.
            var tr = doc.TransactionManager.TopTransaction;

            var regAppTable = tr.GetObject(doc.Database.RegAppTableId, OpenMode.ForRead) as RegAppTable;

            foreach (var appName in appNames)
            {
                if (!regAppTable.Has(appName)) continue;
                // Done only when a name is found, so the table stays read-only when none of the
                // names are registered.
                if (!regAppTable.IsWriteEnabled) regAppTable.UpgradeOpen();
                var id = regAppTable[appName];
                var obj = tr.GetObject(id, OpenMode.ForWrite);
                obj.Erase();
            }

        }


        /// <summary>
        /// Gets a specific property of a DBObject in the drawing 
        /// </summary>
        public static OperationResult GetResultBufferByName(DBObject dbObject, string attributeName)
        {
            // This default result is returned whenever the object has no data under this name or
            // the stored JSON cannot be read.
            OperationResult opResults = new OperationResult((ProcessType)StringUtils.TryGetProcessEnumValue(attributeName));

            var resultBuffer = dbObject.GetXDataForApplication(attributeName);
            if (resultBuffer == null)
            {
                GradingFeatureLinesLogger.Debug("\nNo XData found for attribute name: " + attributeName + "\n");
                return opResults;
            }

            string attributeValueString = String.Empty;
            var valArray = resultBuffer.AsArray();
            if (valArray.Length >= 1)
            {
                // The value is discarded; index 0 holds the application name written by
                // SetResultBufferByName.
                valArray[0].Value.ToString();
                // Element 0 of an application's XData is its 1001 name group, so the JSON text is
                // read from element 1. A buffer holding only the name passes the length check
                // above and throws here, since index 1 does not exist.
                attributeValueString = valArray[1].Value.ToString();
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new ProcessResultConverter());
                OperationResult results2 = null;
                try
                {
                    // ProcessResultConverter is needed to rebuild the concrete result types inside
                    // OperationResult; without it those parts cannot be deserialized as their real
                    // types.
                    results2 = JsonConvert.DeserializeObject<OperationResult>(attributeValueString, settings);
                }
                catch (System.Exception)
                {
                    // Only the "Elevation" name falls back to an empty Elevations result when the
                    // stored text is not valid JSON. For any other name, unreadable text leaves
                    // the default result built from the name.
                    if (attributeName == "Elevation")
                    {
                        results2 = new OperationResult(ProcessType.Elevations);

                    }
                }
                if (results2 != null)
                {
                    opResults = results2;
                }
            }

            // Disposed by hand because it is not wrapped in a using; the early return above, for a
            // null buffer, has nothing to dispose.
            resultBuffer.Dispose(); // clean memory

            return opResults;
        }

        public static bool IsValidJson(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;

            try
            {
                // Valid here means the text can be deserialized as an EdgeExtension; only
                // JsonException is caught, so other exceptions still propagate.
                JsonConvert.DeserializeObject<EdgeExtension>(input);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets a specific property of a DBObject in the drawing 
        /// </summary>
        public static void SetResultBufferByName(DBObject acEnt, OperationResult results, string attributeName)
        {
            var db = DocumentManager.ActiveDocument.Database;
            // This relies on a transaction the caller has already started; with none open, tr is
            // null and the next line throws.
            var tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
            var regAppTable = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;

            // Writing XData under a name that is not in the RegAppTable fails, so the name is
            // registered on demand before the buffer is built.
            if (!regAppTable.Has(attributeName)) // if Attribute/ApplicationName Write it.
            {
                regAppTable.UpgradeOpen();
                using (var acRegAppTblRec = new RegAppTableRecord())
                {
                    acRegAppTblRec.Name = attributeName;
                    regAppTable.Add(acRegAppTblRec);
                    tr.AddNewlyCreatedDBObject(acRegAppTblRec, true);
                }
            }
           
            using (ResultBuffer rb = new ResultBuffer())
            {

                rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, attributeName));
                // The serializer uses the runtime type, so members of derived result types are
                // written too.
                string serialized = JsonConvert.SerializeObject(results);
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, serialized));
                acEnt.UpgradeOpen();
                // Assigning XData replaces only the group for the application named in the buffer,
                // so groups under other names on the object stay in place. The name must be
                // registered first, which is why the table check above comes before this.
                acEnt.XData = rb;
                GradingFeatureLinesLogger.Debug($"\nCustom Attribute {attributeName} Written to entity: {acEnt.ObjectId.Handle}- {rb}\n"); //Occurs AFTER Operation as Debug
                
            }

           

        }

        /// <summary>
        /// Resets custom XData for a given entity by removing all existing XData
        /// and re-adding all registered AppNames with Attribute values set to null.
        /// </summary>
        public static void ResetResultBufferByObjectId(ObjectId objectId)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Open the entity with the given ObjectId for write
                DBObject obj = tr.GetObject(objectId, OpenMode.ForWrite, false);

                if (obj != null)
                {
                    // Get the list of all application names
                    List<string> appNames = GetAllApplicationNames(doc);

                    // Loop through each registered AppName
                    for (int i = 0; i < appNames.Count; i++)
                    {
                        ResultBuffer rb = obj.GetXDataForApplication(appNames[i]);

                        if (rb != null)
                        {
                            var enumerator = rb.GetEnumerator();
                            while (enumerator.MoveNext())
                            {
                                TypedValue tv = enumerator.Current;
                                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                                {
                                    string appName = tv.Value as string;
                                    // Clear the specific record
                                    ResultBuffer clearedRb = new ResultBuffer(
                                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName)
                                    );

                                    // A buffer holding just the application name clears the data
                                    // stored under that name while keeping the name present on the
                                    // object.
                                    obj.XData = clearedRb;
                                }
                            }
                            GradingFeatureLinesLogger.Debug($"\nXData successfully cleared for entity with ID {objectId.Handle} - {obj.XData}.\n");
                        }
                        else
                        {
                            GradingFeatureLinesLogger.Debug($"\nNo XData found for entity with ID {objectId.Handle} - {obj.XData}.\n");
                        }
                    }
                }

                tr.Commit();
            }
        }




        /// <summary>
        /// Removes XData associated with a specific application name from all entities in the document.
        /// Iterates through each entity within the ModelSpace, reads its XData, and filters out records linked to the specified application name.
        /// </summary>
        public static void RemoveXDataByAppName(Document doc, string appNameToRemove)
        {
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Each object is opened for write even when it has no XData, because the rewrite
                // below needs write access.
                foreach (ObjectId objId in tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord)
                {
                    Entity ent = tr.GetObject(objId, OpenMode.ForWrite, false, true) as Entity;
                    if (ent == null || ent.IsErased) continue;

                    ResultBuffer rb = ent.XData;
                    if (rb != null)
                    {
                        // Once a matching 1001 name is seen, the 1000 strings and 1002 braces that
                        // follow are dropped until a group code of another kind appears. Other
                        // kinds of values in that group, and the next 1001 name, end the skipping
                        // and are kept.
                        bool skipTillNextActiveRegApp = false;
                        ResultBuffer newRb = new ResultBuffer();
                        var enumerator = rb.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            TypedValue tv = enumerator.Current;

                            // Check if current typed value is an application name that needs to be removed
                            if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName && tv.Value.ToString() == appNameToRemove)
                            {
                                skipTillNextActiveRegApp = true;
                                // The name alone, with no values after it, clears that application's group on assignment.
                                newRb.Add(tv);
                            }
                            // Skip values associated with the application name to be removed
                            else if (skipTillNextActiveRegApp && (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString || tv.TypeCode == (int)DxfCode.ExtendedDataControlString))
                            {
                                continue;
                            }
                            else
                            {
                                skipTillNextActiveRegApp = false;
                                newRb.Add(tv);
                            }
                        }

                        // Assign new result buffer to entity's XData or remove if empty
                        if (newRb.AsArray().Length > 0)
                        {
                            ent.XData = newRb;
                        }
                        else
                        {
                            ent.XData = null;
                        }
                        newRb.Dispose();
                        rb.Dispose();
                    }
                }

                tr.Commit();
            }
        }



        public static List<string> GetAllApplicationNames(Document doc)
        {
            Database db = doc.Database;
            List<string> applicationNames = new List<string>();
            // This reads through the caller's top transaction, so it only works while an outer
            // transaction is open; ResetResultBufferByObjectId calls this inside its own
            // transaction, which then is the top one.
            var tr = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;


            // Access the BlockTable and its ModelSpace to find entities
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

            foreach (ObjectId objId in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                DBObject obj = tr.GetObject(objId, OpenMode.ForRead);
                // Retrieve the XData for the object
                ResultBuffer rb = obj.XData;
                if (rb != null)
                {
                    var enumerator = rb.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        TypedValue tv = enumerator.Current;

                        // Check for registered application names (typically type code 1001)
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                        {

                            // Duplicates are kept: one entry is added for each object that carries
                            // the name.
                            applicationNames.Add(tv.Value.ToString());
                        }
                    }
                }
            }

            return applicationNames;
        }


        /// <summary>
        /// The caller supplies the transaction and must commit it. A name that is missing from the
        /// table throws instead of being ignored.
        /// </summary>
        private static void RemoveAppName(Document document, string appName, Transaction transaction)
        {
            if (document == null)
                throw new ArgumentNullException("document", "Document cannot be null.");

            Database db = document.Database;
            if (db == null)
                throw new InvalidOperationException("Unable to access the database from the document.");

            if (transaction == null)
                throw new ArgumentNullException("transaction", "Transaction cannot be null.");

            // Open the Registered Application Table
            RegAppTable regAppTable = transaction.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            if (regAppTable == null)
                throw new InvalidOperationException("Unable to access the Registered Application Table.");

            // Check if the application name exists in the table
            if (regAppTable.Has(appName))
            {
                regAppTable.UpgradeOpen(); // Upgrade to write mode to make modifications

                // Open the specific entry for the application name
                ObjectId regAppId = regAppTable[appName];
                if (regAppId.IsNull)
                    throw new InvalidOperationException($"The application name '{appName}' does not exist in the RegAppTable.");

                RegAppTableRecord regAppRecord = transaction.GetObject(regAppId, OpenMode.ForWrite) as RegAppTableRecord;
                if (regAppRecord == null)
                    throw new InvalidOperationException($"Unable to obtain the RegAppTableRecord for '{appName}'.");

                // Erase the RegAppTable entry
                regAppRecord.Erase();

            }
            else
            {
                throw new InvalidOperationException($"No application named '{appName}' found in the Registered Application Table.");
            }
        }
}
}
