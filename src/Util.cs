/*
 * Shortcuts that the command code uses to reach the active document's editor and database through
 * Application.DocumentManager, so a document must be active before any of them runs. The remaining
 * helpers check an id, add an entity to the current space inside a caller's transaction, and word
 * the count of compared objects.
 */
namespace Autodesk.AutoCAD.Interfere
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;

    internal static class Util
    {
        internal static void print(string message)
        {
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(message);
        }

        internal static Database curDb()
        {
            return Application.DocumentManager.MdiActiveDocument.Database;
        }

        internal static bool IsValidObjectId(ObjectId id)
        {
            // A null id is checked first. An erased object's id still counts as valid, so IsErased
            // is checked as well.
            return !id.IsNull && id.IsValid && !id.IsErased;
        }

        internal static ObjectId ModelSpaceId()
        {
            return SymbolUtilityServices.GetBlockModelSpaceId(curDb());
        }

        /// <summary>
        /// Appends the entity to the database's current space and returns its id
        /// </summary>
        internal static ObjectId PostEntityToDb(Transaction trans, Database db, Entity ent)
        {
            BlockTableRecord space = (BlockTableRecord)trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            ObjectId id = space.AppendEntity(ent);
            // Registering the entity with the transaction ties it to the transaction's outcome, so
            // an abort, or a dispose without Commit, takes it out again.
            trans.AddNewlyCreatedDBObject(ent, true);
            return id;
        }

        /// <summary>
        /// How many objects are compared: count2 == 0 compares the first set with itself
        /// </summary>
        internal static string ObjectsComparedString(int count1, int count2)
        {
            // For example, counts 4 and 0 give the one-set text with 4, while counts 4 and 3 give
            // the two-set text with both numbers.
            if (count2 == 0)
            {
                return string.Format(LocalResources.GetString("IDS_INTERFERE_OBJECTS_COMPARED_ONE_SET"), count1);
            }
            return string.Format(LocalResources.GetString("IDS_INTERFERE_OBJECTS_COMPARED"), count1, count2);
        }
    }
}
