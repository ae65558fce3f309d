/*
 * Runs an interference check between solids in the active drawing, from picking through review to
 * cleanup. InterfereCommand loads the saved highlight and zoom options, then DoSelection gathers
 * one or two sets of entities that carry an InterferenceProtocolExtension, cloning nested ones out
 * of block references. It then asks that extension, pair by pair, to build interference entities,
 * each stored as an InterferingSet under a zero-based key. Results are shown by recolouring
 * through two VisualStyleSets and stepping through pairs on the command line or in InterfereForm.
 * Dispose must run afterwards to restore styles and the viewport and to erase temporary entities.
 */
namespace Autodesk.AutoCAD.Interfere
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Internal;
    using Autodesk.AutoCAD.Runtime;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel.Design;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Holds the state of one interference session: the picked sets, temporary clones, the pairs
    /// found, and the display settings that Dispose must restore.
    /// </summary>
    internal class InterfereApplication : IDisposable
    {
        /// <summary>
        /// Maps each temporary clone added to the drawing to the entity it was taken from; Dispose
        /// erases every key and clears the map, and CountInterferingIdsInSet uses it to count
        /// clones as members of their source set.
        /// </summary>
        private Dictionary<ObjectId, ObjectId> nestedIds;
        /// <summary>
        /// Maps each clone to the picked entity or innermost container it came from, so
        /// ed_RolloverHighlightFilter can redirect rollover highlighting away from the clone.
        /// </summary>
        private Dictionary<ObjectId, ObjectId> clonedToPickedIdMap;
        /// <summary>
        /// Style set that colours every interference entity with the database interference colour;
        /// created when styles are applied, disposed when they are restored.
        /// </summary>
        private VisualStyleSet interfereColorStyleSet;
        /// <summary>
        /// Second style set, created on the first IdentifyInterference call, holding the
        /// interference entities other than the one under review; cleared by
        /// ZoomToAllInterferingObjectExtents and disposed with the other set.
        /// </summary>
        private VisualStyleSet currentEntityColorStyleSet;
        /// <summary>
        /// Visual style of the current viewport before SetStylesAndColors switched it, put back on
        /// restore unless null.
        /// </summary>
        private ObjectId restoreViewportStyleId;
        /// <summary>
        /// Set only when a selection prompt is cancelled, so DoSelection can tell a cancelled
        /// second prompt from an empty one.
        /// </summary>
        private bool cancelForSet;
        /// <summary>
        /// True when the current viewport was locked; Dispose then minimizes the viewport and
        /// switches back to model space.
        /// </summary>
        private bool viewportLocked;
        /// <summary>
        /// True only while DoNestedSelection runs, which changes how rollover highlighting is
        /// rewritten.
        /// </summary>
        private bool nestedSelectionMode;
        /// <summary>
        /// One interference result: the two compared entities and the interference entity built for
        /// them. A single pair can give several sets when the extension returns several entities.
        /// </summary>
        internal struct InterferingSet
        {
            public ObjectId firstObject;
            public ObjectId secondObject;
            public ObjectId interferenceObject;
        };

        /// <summary>
        /// Keys are the dictionary count at the time of each insert, so they run 0 to Count-1 and
        /// double as review indices.
        /// </summary>
        private Dictionary<int, InterferingSet> interferenceSets;
        /// <summary>
        /// Ids from the second prompt, or null when it returned nothing.
        /// </summary>
        private ObjectIdCollection secondSetIds;
        private ObjectIdCollection firstSetIds;
        /// <summary>
        /// When true, Dispose erases the interference entities; answering Yes to the create-objects
        /// prompt sets it false so they stay in the drawing.
        /// </summary>
        private bool eraseInterferenceObjects = true;
        private bool highlightPairs = true;
        /// <summary>
        /// User zoom option, loaded and saved by PersistedData.
        /// </summary>
        private bool zoom = true;
        /// <summary>
        /// Cleared by MaximizeViewportIfLocked when the viewport stays locked; it overrides the
        /// user option in GuiZoom and blocks every zoom.
        /// </summary>
        private bool allowZoom = true;

        internal InterfereApplication()
        {
        }

        internal bool HighlightPairs
        {
            get
            {
                return this.highlightPairs;
            }
            set
            {
                this.highlightPairs = value;
            }
        }

        /// <summary>
        /// Reads true only when the user option is on and zooming has not been disabled for a
        /// locked viewport; setting it changes only the user option.
        /// </summary>
        internal bool GuiZoom
        {
            get
            {
                return this.zoom && this.allowZoom;
            }
            set
            {
                this.zoom = value;
            }
        }

        internal Dictionary<int, InterferingSet> InterferenceSets
        {
            get
            {
                return this.interferenceSets;
            }
        }

        internal ObjectIdCollection FirstSelectionSet
        {
            get
            {
                return this.firstSetIds;
            }
        }

        internal ObjectIdCollection SecondSelectionSet
        {
            get
            {
                return this.secondSetIds;
            }
        }

        internal bool EraseInterferenceObjects
        {
            get
            {
                return this.eraseInterferenceObjects;
            }
            set
            {
                this.eraseInterferenceObjects = value;
            }
        }

        /// <summary>
        /// Drives one full run: load options, select, compute, show, save options. Each call starts
        /// with new clone and result maps, so a new instance or Dispose is expected between runs.
        /// </summary>
        internal void InterfereCommand(bool commandLineOnly)
        {
            // Loads the highlight and zoom options before any prompt so the Settings keyword shows
            // the saved values.
            this.PersistedData(false);
            Database workingDatabase = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            this.nestedIds = new Dictionary<ObjectId, ObjectId>();
            this.clonedToPickedIdMap = new Dictionary<ObjectId, ObjectId>();
            this.interferenceSets = new Dictionary<int, InterferingSet>();



            Entity[] set1, set2;
            int objectCount1 = 0, objectCount2 = 0;
            using (Transaction trans = workingDatabase.TransactionManager.StartTransaction())
            {
                // DoSelection returns false on cancel, on an empty first set or when only one
                // usable entity was found with no second set; nothing is computed then.
                if (this.DoSelection(commandLineOnly, trans, out set1, out set2))
                {
                    objectCount1 = set1.Length;
                    // A null second set means the first set is compared with itself.
                    objectCount2 = ((set2 != null) ? set2.Length : 0);
                    try
                    {
                        // Two sets compare every member of one with every member of the other; one
                        // set compares each unordered pair within it.
                        if (set2 != null)
                        {
                            this.CreateInterferenceObjects(set1, set2);
                        }
                        else
                        {
                            this.CreateInterferenceObjects(set1);
                        }
                        // Commits the clones posted during selection; each interference entity is
                        // committed in its own inner transaction.
                        trans.Commit();
                    }
                    finally
                    {
                        // Clears the progress meter even if an interference computation throws.
                        Utils.RestoreApplicationStatusBar();
                    }

                    // Styles and zoom are applied only when at least one pair interferes;
                    // otherwise a message is printed and Dispose has no styles to restore.
                    if (this.InterferenceSets.Count > 0)
                    {
                        SetStylesAndColors(true);
                        // The viewport check runs only when the command-line interface is off;
                        // zoom to all pairs runs only when that check still allows zooming.
                        if (!Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.UseCommandLineInterface && this.MaximizeViewportIfLocked())
                        {
                            ZoomToAllInterferingObjectExtents();
                        }

                        // The command-line path prints counts and prompts; the other path shows
                        // the results dialog modally and returns when it closes.
                        if (commandLineOnly)
                        {
                            this.CommandLineResults(objectCount1, objectCount2);
                        }
                        else
                        {
                            using (InterfereForm formResults = new InterfereForm(this))
                            {
                                formResults.UpdateControls(objectCount1, objectCount2);
                                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(Autodesk.AutoCAD.ApplicationServices.Application.MainWindow, formResults, true);
                            }
                        }
                    }
                    else
                    {
                        Util.print("\n" + LocalResources.GetString("IDS_NO_INTERFERENCES"));
                    }
                }
            }
            // Saves the options, which the dialog or Settings form may have changed during the
            // run.
            this.PersistedData(true);
        }

        /// <summary>
        /// Prints object and pair counts, asks whether to keep the interference entities, and with
        /// more than one pair offers a step-through review.
        /// </summary>
        protected void CommandLineResults(int SelectionSetOneCount, int SelectionSetTwoCount)
        {
            Util.print("\n" + Util.ObjectsComparedString(SelectionSetOneCount, SelectionSetTwoCount));
            Util.print("\n" + string.Format(LocalResources.GetString("IDS_INTERFERE_COMPARING_FIRST"), CountInterferingIdsInSet(this.FirstSelectionSet).ToString()));
            Util.print("\n" + string.Format(LocalResources.GetString("IDS_INTERFERE_COMPARING_SECOND"), CountInterferingIdsInSet(this.SecondSelectionSet).ToString()));
            Util.print("\n" + string.Format(LocalResources.GetString("IDS_INTERFERING_PAIRS"), this.InterferenceSets.Count));


            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            // "No" is the default, so pressing Enter leaves EraseInterferenceObjects true and the
            // entities are erased in Dispose.
            PromptKeywordOptions pko = new PromptKeywordOptions("\n" + LocalResources.GetString("IDS_INTERFERE_PROMPT_CREATE_OBJECTS"), "Yes No");
            pko.Keywords.Default = "No";
            PromptResult res = ed.GetKeywords(pko);

            if (res.Status == PromptStatus.OK)
            {
                if (res.StringResult.CompareTo("Yes") == 0)
                {
                    this.EraseInterferenceObjects = false;
                }
                else if (res.StringResult.CompareTo("No") == 0)
                {
                    this.EraseInterferenceObjects = true;
                }

                // With a single pair there is nothing to step through, so the review prompts are
                // skipped.
                if (this.InterferenceSets.Count > 1)
                {
                    bool cliZoom = false;
                    // The zoom question is not asked when zooming was disabled for a locked
                    // viewport; cliZoom then stays false.
                    if (this.allowZoom)
                    {
                        pko.SetMessageAndKeywords("\n" + LocalResources.GetString("IDS_INTERFERE_PROMPT_ZOOM_OBJECTS"), "Yes No");
                        pko.Keywords.Default = "No";
                        res = ed.GetKeywords(pko);

                        if (res.Status == PromptStatus.OK)
                        {
                            cliZoom = (res.StringResult.CompareTo("Yes") == 0);
                        }
                    }

                    // res still holds the create-objects answer when the zoom question was
                    // skipped; a cancelled zoom question ends here without review.
                    if (res.Status == PromptStatus.OK)
                    {
                        //review in cli
                        this.CommandLineReviewResults(cliZoom);
                    }
                }
            }
        }

        /// <summary>
        /// Steps through the pairs one per Next, wrapping around, until eXit or a non-OK prompt
        /// result.
        /// </summary>
        protected void CommandLineReviewResults(bool cliZoom)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptKeywordOptions pko = new PromptKeywordOptions("\n" + LocalResources.GetString("IDS_INTERFERE_PROMPT_ZOOM_NEXT"), "Next eXit");
            pko.Keywords.Default = "Next";

            // currentIndex always points one past the pair shown. Example with 3 pairs and cliZoom
            // on: pair 0 is shown and index becomes 1; Next shows 1, then 2 (index 3); the next
            // Next unhighlights 2 and zooms to all (index 4); the next resets to 0 and shows pair
            // 0 again.
            bool bexit = false;

            // Loop until 'Exit'.
            int currentIndex = 0;
            // Shows pair 0 before the first prompt, highlighting both entities and zooming only if
            // cliZoom is set.
            IdentifyInterference(currentIndex++, true, cliZoom);
            do
            {
                PromptResult res = ed.GetKeywords(pko);

                if (res.Status == PromptStatus.OK)
                {
                    if (res.StringResult.CompareTo("eXit") == 0)
                    {
                        bexit = true;
                    }
                    else if (res.StringResult.CompareTo("Next") == 0)
                    {
                        //unhighlight current first
                        if (currentIndex > 0 && currentIndex <= this.InterferenceSets.Count)
                        {
                            // The range check skips unhighlighting after the zoom-to-all step,
                            // when currentIndex is past the last key.
                            UnHighlightCurrentSet(currentIndex - 1);
                        }

                        // if zoomed to last and zoom is true unzoom to show all interferences
                        if (currentIndex == this.InterferenceSets.Count && cliZoom != false)
                        {
                            // Only with zoom on is there an extra zoom-out step after the last
                            // pair; with zoom off the loop wraps straight back to pair 0.
                            ZoomToAllInterferingObjectExtents();
                        }
                        else
                        {
                            //if looped, go to beginning
                            if (currentIndex >= this.InterferenceSets.Count)
                            {
                                currentIndex = 0;
                            }
                            //otherwise just continue
                            IdentifyInterference(currentIndex, true, cliZoom);
                        }
                        // Advances past the pair just shown, or past the zoom-out step.
                        currentIndex++;
                    }
                }
                else
                {
                    //if running from AutoCAD, or the user escaped the command,
                    //unhighlight the final set and exit
                    if (currentIndex > 0 && currentIndex <= this.InterferenceSets.Count)
                    {
                        UnHighlightCurrentSet(currentIndex - 1);
                    }

                    bexit = true;
                }

            } while (!bexit);
        }


        /// <summary>
        /// Undoes everything the run changed: styles and viewport style, interference entities
        /// unless kept, temporary clones, a maximized locked viewport, and the selection id
        /// collections.
        /// </summary>
        public void Dispose()
        {
            Database workingDatabase = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            DebugUtil.Assert(this.InterferenceSets != null);


            // Styles were applied only when pairs were found, so they are restored only then.
            if (this.InterferenceSets != null && this.InterferenceSets.Count > 0)
            {
                // Restore styles and colors
                this.SetStylesAndColors(false);
            }

            // A transaction opens only when there is something to erase: interference entities to
            // discard or clones left from nested selection.
            if (this.EraseInterferenceObjects || (this.nestedIds != null && this.nestedIds.Count > 0))
            {
                using (Transaction trans = workingDatabase.TransactionManager.StartTransaction())
                {
                    if (this.EraseInterferenceObjects)
                    {
                        // Erases the interference entity of every set; when the user chose to keep
                        // them this is skipped.
                        EraseObjects(trans, this.InterferenceSets.Values);
                    }

                    if (this.nestedIds != null && this.nestedIds.Count > 0)
                    {
                        // Clones are always erased, whether or not interference entities are kept,
                        // because they only stand in for entities inside blocks or references.
                        EraseObjects(trans, this.nestedIds.Keys);
                        this.nestedIds.Clear();
                    }
                    trans.Commit();
                }
            }


            // Reverses the viewport maximize done for a locked viewport.
            if (this.viewportLocked)
            {
                Utils.VpMinCommand();
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.SwitchToModelSpace();
            }

            if (firstSetIds != null)
            {
                firstSetIds.Dispose();
            }
            if (secondSetIds != null)
            {
                secondSetIds.Dispose();
            }
        }

        /// <summary>
        /// Erases each clone id in the key collection; a null collection does nothing.
        /// </summary>
        private static void EraseObjects(Transaction trans, Dictionary<ObjectId, ObjectId>.KeyCollection ids)
        {
            if (ids == null)
            {
                return;
            }

            foreach (ObjectId id in ids)
            {
                EraseObject(trans, id);
            }
        }

        /// <summary>
        /// Erases the interference entity of each set; a null collection does nothing.
        /// </summary>
        private static void EraseObjects(Transaction trans, Dictionary<int, InterferingSet>.ValueCollection sets)
        {
            if (sets == null)
            {
                return;
            }

            foreach (InterferingSet set in sets)
            {
                EraseObject(trans, set.interferenceObject);
            }
        }

        /// <summary>
        /// Skips ids that Util.IsValidObjectId rejects and objects that are not entities.
        /// </summary>
        private static void EraseObject(Transaction trans, ObjectId solidId)
        {
            if (Util.IsValidObjectId(solidId))
            {
                // Opens with openErased true so an entity already erased does not throw here.
                Entity intersObj = trans.GetObject(solidId, OpenMode.ForWrite, false, true) as Entity;
                if (intersObj != null)
                {
                    intersObj.Erase(true);
                }
            }
        }

        /// <summary>
        /// Prompts for up to two sets and turns them into entity arrays for
        /// CreateInterferenceObjects. Entities without the interference extension are replaced by
        /// clones of any nested entities that have it; entities with neither are dropped.
        /// </summary>
        private bool DoSelection(bool bCliOnly, Transaction trans, out Entity[] set1, out Entity[] set2)
        {
            set1 = set2 = null;
            string promptText;
            if (bCliOnly == true)
            {
                promptText = "\n" + LocalResources.GetString("IDS_INTERFERE_CLI_FIRST_PROMPT");
            }
            else
            {
                promptText = "\n" + LocalResources.GetString("IDS_INTERFERE_FIRST_PROMPT");
            }

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            // The rollover handler is attached for both prompts and detached in finally on every
            // return path.
            try
            {
                //ensure the selection rollover highlight is synced with entities
                //added to the selection set via nested selection
                ed.Rollover += new RolloverEventHandler(this.ed_RolloverHighlightFilter);

                // The Settings keyword is offered only outside command-line mode; the first prompt
                // has no checK keyword.
                ObjectId[] selection = selectAndFilterObjects(promptText, !bCliOnly, false);
                if (selection == null)
                {
                    return false;
                }
                // The Hashtable is keyed by id, so a clone added twice or a repeated id overwrites
                // rather than duplicates.
                DebugUtil.Assert(selection.Length > 0);

                // filter
                firstSetIds = new ObjectIdCollection(selection);

                Hashtable entRefs = new Hashtable(firstSetIds.Count);
                foreach (ObjectId id in firstSetIds)
                {
                    Entity ent = trans.GetObject(id, OpenMode.ForRead) as Entity;
                    DebugUtil.Assert(ent != null, "AcInterfere: Null entity");
                    // Entities that carry the extension are used as is; others, such as block
                    // references, are searched for nested ones.
                    if (HasInterferencePE(ent))
                    {
                        entRefs[id] = ent;
                    }
                    else
                    {
                        FindAndAddNestedEntities(ent, entRefs, trans);
                    }
                }

                // Nothing usable in the first set ends the command, as if cancelled.
                if (entRefs.Count == 0)
                {
                    DebugUtil.Assert(false, "AcInterfere: Nothing valid selected.");
                    return false;
                }

                // The second prompt adds the checK keyword as default, so Enter or checK finishes
                // it and an empty result means compare within the first set.
                selection = selectAndFilterObjects("\n" + LocalResources.GetString("IDS_INTERFERE_SECOND_PROMPT"), !bCliOnly, true);
                // check for cancel of second selection
                if (this.cancelForSet)
                {
                    // Cancel on the second prompt ends the command, unlike an empty second
                    // selection.
                    return false;
                }

                if (selection != null)
                {
                    secondSetIds = new ObjectIdCollection(selection);

                    //
                    // Filter second selection set
                    //
                    Hashtable entRefSecond = new Hashtable(firstSetIds.Count);
                    // Same filtering as the first set, into its own table, so clones from the
                    // second set stay separate.
                    foreach (ObjectId id in secondSetIds)
                    {
                        Entity ent = trans.GetObject(id, OpenMode.ForRead) as Entity;
                        DebugUtil.Assert(ent != null, "AcInterfere: Null entity");
                        DebugUtil.Assert(!entRefs.Contains(id));
                        if (HasInterferencePE(ent))
                        {
                            entRefSecond[id] = ent;
                        }
                        else
                        {
                            FindAndAddNestedEntities(ent, entRefSecond, trans);
                        }
                    }

                    // If every second-set entity was filtered out, the run falls back to comparing
                    // the first set with itself.
                    if (entRefSecond.Count == 0)
                    {
                        set2 = null;
                    }
                    else
                    {
                        set2 = new Entity[entRefSecond.Count];
                        entRefSecond.Values.CopyTo(set2, 0);
                    }
                }

                // One entity cannot be compared with itself, so a single usable first-set entity
                // needs a non-empty second set.
                if (entRefs.Count == 1 && set2 == null)
                {
                    Util.print("\n" + LocalResources.GetString("IDS_INTERFERE_FIRST_ONLY_ONE_SELECTED"));
                    return false;
                }

                set1 = new Entity[entRefs.Count];
                entRefs.Values.CopyTo(set1, 0);
                return true;
            }
            finally
            {
                // Removes the handler added above so later prompts in the session are not
                // affected.
                ed.Rollover -= new RolloverEventHandler(this.ed_RolloverHighlightFilter);
            }
        }

        /// <summary>
        /// Explodes a block reference into copies, keeps the ones with the interference extension,
        /// adds them to the current database and records them in both clone maps. For example a
        /// block holding two such solids adds two clones, each mapped back to the picked block
        /// reference.
        /// </summary>
        private void FindAndAddNestedEntities(Entity ent, Hashtable map, Transaction trans)
        {
            DBObjectCollection clones = new DBObjectCollection();
            // findAll true collects every matching copy instead of stopping at the first, and
            // leaves them undisposed so they can be posted.
            if (ContainsNestedInterferencePE(ent, true, clones))
            {
                foreach (DBObject dbObj in clones)
                {
                    if (dbObj is Entity)
                    {
                        // Posting gives the copy an ObjectId, which the maps and the later
                        // interference sets need.
                        Util.PostEntityToDb(trans, Util.curDb(), dbObj as Entity);
                        this.nestedIds[dbObj.ObjectId] = ent.ObjectId;
                        this.clonedToPickedIdMap[dbObj.ObjectId] = ent.ObjectId;
                        map[dbObj.ObjectId] = dbObj as Entity;
                    }
                }
            }
        }

        /// <summary>
        /// An entity qualifies when its class answers a QueryX for the
        /// InterferenceProtocolExtension class; null never qualifies.
        /// </summary>
        private static bool HasInterferencePE(Entity ent)
        {
            if (ent == null)
            {
                return false;
            }

            RXClass peClass = RXObject.GetClass(typeof(InterferenceProtocolExtension));
            IntPtr pPE = ent.QueryX(peClass);
            return (pPE != IntPtr.Zero);
        }

        /// <summary>
        /// Same lookup as HasInterferencePE, but wraps the returned pointer as a managed extension
        /// object; null when the class has none.
        /// </summary>
        private static InterferenceProtocolExtension GetInterferencePE(Entity ent)
        {
            if (ent == null)
            {
                return null;
            }

            RXClass peClass = RXObject.GetClass(typeof(InterferenceProtocolExtension));
            IntPtr pPE = ent.QueryX(peClass);
            if (pPE == IntPtr.Zero)
            {
                return null;
            }

            return RXObject.Create(pPE, false) as InterferenceProtocolExtension;
        }

        /// <summary>
        /// Asks one extension for the interference entities of a pair and stores each as a new set.
        /// Returns false only when the extension reports NotApplicable or NotImplementedYet,
        /// letting the caller try the other entity's extension; other errors propagate.
        /// </summary>
        private static bool TryCreateInterferenceObjects(InterferenceProtocolExtension pe, Entity ent1, Entity ent2, Dictionary<int, InterferingSet> InterferenceSets)
        {
            if (!DebugUtil.Verify(pe != null && ent1 != null && ent2 != null && InterferenceSets != null))
            {
                return false;
            }

            // Passed to the extension as the requested object type; always zero here.
            int objectType = 0;
            Entity[] interferenceObjects = null;
            try
            {
                interferenceObjects = pe.CreateInterferenceObjects(ent1, ent2, objectType);
            }
            catch (AutoCAD.Runtime.Exception e)
            {
                if (e.ErrorStatus == ErrorStatus.NotApplicable ||
                    e.ErrorStatus == ErrorStatus.NotImplementedYet)
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }

            // No entities means the pair does not interfere; the method still returns true, so the
            // caller does not try the second extension.
            if (interferenceObjects != null && interferenceObjects.Length > 0)
            {
                Database db = Util.curDb();
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    foreach (Entity ent in interferenceObjects)
                    {
                        // add to database
                        ObjectId interfereId = Util.PostEntityToDb(trans, db, ent);
                        // Sets are added only for entities that got a valid id.
                        DebugUtil.Assert(!interfereId.IsNull);
                        if (!interfereId.IsNull)
                        {
                            InterferingSet set = new InterferingSet();
                            set.firstObject = ent1.ObjectId;
                            set.secondObject = ent2.ObjectId;
                            set.interferenceObject = interfereId;
                            // Key equals the current count, keeping keys contiguous from 0 in the
                            // order entities were produced.
                            InterferenceSets.Add(InterferenceSets.Count, set);
                        }
                    }
                    trans.Commit();
                }
            }

            // True here means the extension handled the pair, whether or not it found
            // interference.
            return true;
        }

        /// <summary>
        /// Tries the first entity's extension, then the second's if the first declined, so a pair
        /// is handled by whichever entity type supports the other.
        /// </summary>
        private void CreateInterferenceObjects(Entity ent1, Entity ent2)
        {
            if (!DebugUtil.Verify(ent1 != null && ent2 != null))
            {
                return;
            }

            InterferenceProtocolExtension pe1 = GetInterferencePE(ent1);
            if (pe1 != null)
            {
                if (TryCreateInterferenceObjects(pe1, ent1, ent2, InterferenceSets))
                {
                    return;
                }
            }

            InterferenceProtocolExtension pe2 = GetInterferencePE(ent2);
            // Skips the second attempt when both lookups return the same extension object, which
            // already declined.
            if (pe2 != null && pe1 != pe2)
            {
                TryCreateInterferenceObjects(pe2, ent1, ent2, InterferenceSets);
            }
        }

        /// <summary>
        /// Compares each unordered pair within one set once. Example: 4 entities give 4*3/2 = 6
        /// comparisons, (0,1) (0,2) (0,3) (1,2) (1,3) (2,3).
        /// </summary>
        private void CreateInterferenceObjects(Entity[] set1)
        {
            if (!DebugUtil.Verify(set1 != null && set1.Length > 0))
            {
                return;
            }

            int selSet1Length = set1.Length;
            // n*(n-1)/2 pairs; this int product can exceed the int range for very large
            // selections.
            int comparing = selSet1Length * (selSet1Length - 1) / 2;
            int progress = 0;

            if (comparing > 1)
            {
                // The meter is shown only when there is more than one comparison; its upper bound
                // is the pair count plus 5 percent, rounded by Convert.ToInt32, so 6 pairs give
                // 6.3, rounded to 6.
                Utils.SetApplicationStatusBarProgressMeter(Util.ObjectsComparedString(set1.Length, 0), 0, Convert.ToInt32(comparing * 1.05));
            }

            // ei2 starts after ei1 so no entity is compared with itself and no pair is visited
            // twice.
            for (int ei1 = 0; ei1 < selSet1Length; ei1++)
            {
                for (int ei2 = (ei1 + 1); ei2 < selSet1Length; ei2++)
                {
                    if (comparing > 1)
                    {
                        Utils.SetApplicationStatusBarProgressMeter(progress++);
                    }
                    Entity ent1 = set1[ei1];
                    Entity ent2 = set1[ei2];
                    this.CreateInterferenceObjects(ent1, ent2);
                }
            }

        }

        /// <summary>
        /// Compares every entity of the first set with every entity of the second. Example: 3 and 4
        /// entities give 12 comparisons, with the meter ranging from 0 to 12.
        /// </summary>
        private void CreateInterferenceObjects(Entity[] set1, Entity[] set2)
        {
            if (!DebugUtil.Verify(set1 != null && set1.Length > 0 &&
                set2 != null && set2.Length > 0))
            {
                return;
            }

            int selSet1Length = set1.Length;
            int selSet2Length = set2.Length;
            int comparing = selSet1Length * selSet2Length;
            int progress = 0;

            if (comparing > 1)
            {
                Utils.SetApplicationStatusBarProgressMeter(Util.ObjectsComparedString(selSet1Length, selSet2Length), 0, comparing);
            }

            for (int ei1 = 0; ei1 < selSet1Length; ei1++)
            {
                for (int ei2 = 0; ei2 < selSet2Length; ei2++)
                {
                    if (comparing > 1)
                    {
                        Utils.SetApplicationStatusBarProgressMeter(progress++);
                    }
                    Entity ent1 = set1[ei1];
                    Entity ent2 = set2[ei2];
                    this.CreateInterferenceObjects(ent1, ent2);
                }
            }
        }

        /// <summary>
        /// With apply true, switches the viewport to the interference visual style and colours all
        /// interference entities; with apply false, disposes both style sets and restores the saved
        /// viewport style. Returns false without changes when there are no sets.
        /// </summary>
        private bool SetStylesAndColors(bool apply)
        {
            bool bHasInterferences = (this.InterferenceSets != null && this.InterferenceSets.Count > 0);
            DebugUtil.Assert(bHasInterferences);
            if (!bHasInterferences)
            {
                return false;
            }

            // Apply is expected once per run; a leftover style set is disposed before being
            // replaced.
            if (apply)
            {
                DebugUtil.Assert(this.interfereColorStyleSet == null);
                if (this.interfereColorStyleSet != null)
                {
                    this.interfereColorStyleSet.Dispose();
                }

                this.interfereColorStyleSet = new VisualStyleSet();

                // Saved before switching so the restore branch can put it back.
                this.restoreViewportStyleId = Utils.GetCurrentViewportVisualStyleId();
                Utils.SetCurrentViewportVisualStyle(Util.curDb().Interferevpvs);

                ObjectIdCollection ids = new ObjectIdCollection();

                foreach (InterferingSet IS in this.InterferenceSets.Values)
                {
                    ids.Add(IS.interferenceObject);
                }

                // The null fallback leaves anything the set does not cover to the visual style;
                // the colour comes from the database interference colour.
                this.interfereColorStyleSet.Intialize(ids, null/*fall back on the visual style*/, Util.curDb().Interferecolor);
            }
            else
            {
                DebugUtil.Assert(this.interfereColorStyleSet != null);
                if (this.interfereColorStyleSet != null)
                {
                    this.interfereColorStyleSet.Dispose();
                    this.interfereColorStyleSet = null;
                }

                // The current-entity set exists only if IdentifyInterference ran, so it may be
                // null here.
                if (this.currentEntityColorStyleSet != null)
                {
                    this.currentEntityColorStyleSet.Dispose();
                    this.currentEntityColorStyleSet = null;
                }

                // A null saved id means nothing was recorded, and the viewport style is left as
                // is.
                if (!this.restoreViewportStyleId.IsNull)
                {
                    Utils.SetCurrentViewportVisualStyle(this.restoreViewportStyleId);
                }
            }
            // Redraws so the style change shows at once.
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.UpdateScreen();
            return true;
        }

        /// <summary>
        /// Removes highlighting from the interference entity and both entities of the set at this
        /// key.
        /// </summary>
        internal void UnHighlightCurrentSet(int currentIndex)
        {
            InterferingSet currentSet;
            // An unknown key leaves currentSet with default null ids.
            this.InterferenceSets.TryGetValue(currentIndex, out currentSet);

            using (Transaction trans = Util.curDb().TransactionManager.StartTransaction())
            {
                Entity currentInterference = trans.GetObject(currentSet.interferenceObject, OpenMode.ForWrite, false, true) as Entity;
                currentInterference.Unhighlight();

                Entity ent1 = trans.GetObject(currentSet.firstObject, OpenMode.ForWrite, false, true) as Entity;
                ent1.Unhighlight();

                Entity ent2 = trans.GetObject(currentSet.secondObject, OpenMode.ForWrite) as Entity;
                ent2.Unhighlight();

                trans.Commit();
            }
        }

        /// <summary>
        /// Returns every interference entity to the shared interference colour and zooms to both
        /// entities of every pair; does nothing when zoom is disabled.
        /// </summary>
        internal void ZoomToAllInterferingObjectExtents()
        {
            if (!this.allowZoom)
            {
                return;
            }


            ObjectIdCollection idCol = new ObjectIdCollection();
            foreach (InterferingSet IS in this.InterferenceSets.Values)
            {
                idCol.Add(IS.interferenceObject);
            }

            DebugUtil.Assert(this.interfereColorStyleSet != null);
            // Only after IdentifyInterference has created the current-entity set is there anything
            // to move back.
            if (this.currentEntityColorStyleSet != null)
            {
                this.currentEntityColorStyleSet.RemoveAll();
                DebugUtil.Assert(this.interfereColorStyleSet != null);
                this.interfereColorStyleSet.Replace(idCol, currentEntityColorStyleSet);
            }

            // Two slots per set, first then second entity; the same entity can appear more than
            // once when it belongs to several pairs.
            ObjectId[] ids = new ObjectId[this.InterferenceSets.Count * 2];
            int iter = 0;
            foreach (InterferingSet set in this.InterferenceSets.Values)
            {
                DebugUtil.Assert(iter >= 0 && iter < this.InterferenceSets.Count * 2);
                ids[iter++] = set.firstObject;
                ids[iter++] = set.secondObject;
            }

            ZoomObjects(ids);
        }

        /// <summary>
        /// Zooms the current view to the given ids by making them the implied selection, since the
        /// zoom call itself takes only the perspective flag, then clears that selection.
        /// </summary>
        private void ZoomObjects(ObjectId[] ids)
        {
            // GRIPS is turned off while the ids are the implied selection and set back to 1
            // afterwards; a value other than 1 is left alone.
            bool bGrips = (Convert.ToInt16(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("GRIPS")) == 1);
            if (bGrips)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("GRIPS", 0);
            }
            // GTAUTO is handled the same way as GRIPS.
            bool bGtauto = (Convert.ToInt16(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("GTAUTO")) == 1);
            if (bGtauto)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("GTAUTO", 0);
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            doc.Editor.SetImpliedSelection(ids);
            // The current view supplies the perspective flag for the zoom and is disposed
            // afterwards.
            ViewTableRecord currentView = doc.Editor.GetCurrentView();
            try
            {
                //This function returns false if the zoom was unsuccessful. It was failing in the case where we were
                //loading a model showing interference but before autocad had added a tab for it to the UI.
                Autodesk.AutoCAD.Internal.Utils.ZoomObjects(currentView.PerspectiveEnabled);
            }
            catch (System.IO.FileLoadException)
            {
            }
            // A FileLoadException from the zoom is swallowed, so the view may stay unchanged while
            // cleanup below still runs.
            currentView.Dispose();

            // Clears the implied selection so the ids are not left picked after the zoom.
            doc.Editor.SetImpliedSelection((SelectionSet)null);
            if (bGrips)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("GRIPS", 1);
            }
            if (bGtauto)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("GTAUTO", 1);
            }
        }

        /// <summary>
        /// identify only this interference pair
        /// </summary>
        internal void IdentifyInterference(int currentIndex, bool highlightSets, bool zoomTo)
        {
            // Does nothing when there are no sets or the index is outside 0 to Count-1; since keys
            // are 0 to Count-1, this makes the lookup below succeed.
            DebugUtil.Assert(InterferenceSets != null && InterferenceSets.Count > 0);
            if (InterferenceSets == null || InterferenceSets.Count <= 0)
            {
                return;
            }
            DebugUtil.Assert(currentIndex >= 0 && currentIndex < InterferenceSets.Count);
            if (currentIndex < 0 || currentIndex >= InterferenceSets.Count)
            {
                return;
            }
            InterferingSet currentSet;
            InterferenceSets.TryGetValue(currentIndex, out currentSet);

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            // highlight current set

            ObjectIdCollection interferenceId = new ObjectIdCollection(new ObjectId[] { currentSet.interferenceObject });
            // Hands the interference entity under review to the interfere style set, with the
            // current-entity set passed along.
            interfereColorStyleSet.Replace(interferenceId, currentEntityColorStyleSet);

            // The interference objects shouldn't be sent to the graphics system since it'll override the ECS1 style so 
            // place them into a vector of unconnected objects which will be replaced in a different style set
            ObjectIdCollection interferences = new ObjectIdCollection();
            // Every other interference entity goes into the current-entity set; the comparison is
            // by id, so only the reviewed entity is left out.
            foreach (InterferingSet IS in InterferenceSets.Values)
            {
                if (IS.interferenceObject != currentSet.interferenceObject)
                {
                    interferences.Add(IS.interferenceObject);
                }
            }
            // First call creates the current-entity set with the current entity colour and the
            // interfere set as its fallback; later calls only replace its contents.
            if (currentEntityColorStyleSet == null)
            {
                currentEntityColorStyleSet = new VisualStyleSet();

                currentEntityColorStyleSet.Intialize(interferences, interfereColorStyleSet, Util.curDb().Cecolor);
            }
            else
            {
                currentEntityColorStyleSet.Replace(interferences, interfereColorStyleSet);
            }

            // Zoom targets the two compared entities, not the interference entity.
            if (zoomTo)
            {
                ObjectId[] ids = new ObjectId[] { currentSet.firstObject, currentSet.secondObject };
                ZoomObjects(ids);
            }

            // Entities are opened for write with openErased true so highlighting works on them.
            using (Transaction trans = Util.curDb().TransactionManager.StartTransaction())
            {
                // highlightSets chooses between highlighting the two compared entities and
                // highlighting only the interference entity.
                if (highlightSets)
                {
                    Entity ent1 = trans.GetObject(currentSet.firstObject, OpenMode.ForWrite, false, true) as Entity;
                    Entity ent2 = trans.GetObject(currentSet.secondObject, OpenMode.ForWrite, false, true) as Entity;
                    ent1.Highlight();
                    ent2.Highlight();
                }
                else
                {
                    Entity interferenceObject = trans.GetObject(currentSet.interferenceObject, OpenMode.ForWrite, false, true) as Entity;
                    interferenceObject.Highlight();
                }
                trans.Commit();
            }

            ed.UpdateScreen();
        }

        /// <summary>
        /// Records whether the current viewport is locked and, if so, maximizes it. Returns false
        /// and disables zooming for the session when the viewport is still locked; Dispose reverses
        /// the maximize.
        /// </summary>
        private bool MaximizeViewportIfLocked()
        {
            bool allowZoom = true;
            using (Transaction trans = Util.curDb().TransactionManager.StartTransaction())
            {
                // In model space without a viewport object the id is null and zooming stays
                // allowed.
                ObjectId id = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.CurrentViewportObjectId;
                if (!id.IsNull)
                {
                    Viewport vp = trans.GetObject(id, OpenMode.ForRead) as Viewport;
                    if (vp != null)
                    {
                        // viewportLocked keeps its old value when the object is not a Viewport.
                        this.viewportLocked = vp.Locked;
                    }

                    //maximize viewport
                    if (viewportLocked)
                    {
                        // Maximizing is what Dispose later undoes with VpMinCommand.
                        Utils.VpMaxCommand();
                    }

                    if (viewportLocked && vp.Locked)
                    {
                        allowZoom = false;
                        this.allowZoom = false;
                    }
                }

                trans.Commit();
            }
            // The local result matches the field only when zoom was disabled here; otherwise the
            // field keeps whatever value it had.
            return allowZoom;
        }

        /// <summary>
        /// Counts how many ids of one selection set took part in any interfering pair, counting
        /// nested clones as members of the set they were picked from.
        /// </summary>
        internal int CountInterferingIdsInSet(ObjectIdCollection ids)
        {
            int count = 0;
            if (ids != null)
            {
                // Adds each clone whose source is in the set, since the pairs refer to clone ids,
                // not to the picked block references.
                foreach (KeyValuePair<ObjectId, ObjectId> kvp in nestedIds)
                {
                    if (ids.Contains(kvp.Value))
                    {
                        ids.Add(kvp.Key);
                    }
                }


                // Collects both entities of every pair; an id in several pairs is still counted
                // once per occurrence in the set below.
                ObjectIdCollection setObjs = new ObjectIdCollection();
                foreach (InterferingSet obj in this.InterferenceSets.Values)
                {
                    setObjs.Add(obj.firstObject);
                    setObjs.Add(obj.secondObject);
                }

                // Example: set {A, B, C} with pairs (A,B) and (A,C) counts 3, while a set member
                // in no pair adds nothing.
                foreach (ObjectId id in ids)
                {
                    if (setObjs.Contains(id))
                    {
                        ++count;
                    }
                }

                setObjs.Dispose();
                ids.Dispose();
            }


            return count;
        }


        /// <summary>
        /// Perform save or load operations for AcInterfere state
        /// </summary>
        /// <param name="save">true for save operations, false for load operations</param>
        private void PersistedData(bool save)
        {
            // Settings live in the dialog section opened for this object, under the two names
            // below.
            using (Autodesk.AutoCAD.ApplicationServices.IConfigurationSection regKey = Autodesk.AutoCAD.ApplicationServices.Application.UserConfigurationManager.OpenDialogSection(this))
            {
                if (save)
                {
                    regKey.WriteProperty("HighlightInterferingPairs", this.highlightPairs);
                    regKey.WriteProperty("ZoomToInterferingPairs", this.zoom);
                }
                else
                {
                    // The current field value is the default when a property has not been saved
                    // yet.
                    this.highlightPairs = (bool)regKey.ReadProperty("HighlightInterferingPairs", this.highlightPairs);
                    this.zoom = (bool)regKey.ReadProperty("ZoomToInterferingPairs", this.zoom);
                }
            }
        }

        /// <summary>
        /// Rewrites rollover highlighting when the cursor is over a clone, so the user sees the
        /// picked entity rather than a copy; during nested selection it highlights exactly what was
        /// picked.
        /// </summary>
        private void ed_RolloverHighlightFilter(object sender, RolloverEventArgs e)
        {
            // The path's last object id is the innermost entity under the cursor; it is the one
            // checked against the clone map.
            FullSubentityPath highlighted = e.Highlighted;
            ObjectId[] objIds = highlighted.GetObjectIds();
            int nContainers = objIds.Length;
            if (nContainers > 0)
            {
                if (clonedToPickedIdMap != null && clonedToPickedIdMap.ContainsKey(objIds[nContainers - 1]))
                {
                    FullSubentityPath newPath;
                    // In nested mode the clone's subentity is highlighted with an empty container
                    // list.
                    if (nestedSelectionMode)
                    {
                        newPath = new FullSubentityPath(new ObjectId[0], e.Highlighted.SubentId);
                    }
                    else
                    {
                        // Starting from the picked entity the clone was mapped to, walks owners
                        // upward until the owner is the current space, so the top-level entity in
                        // the current space is highlighted.
                        ObjectId topLevelId = clonedToPickedIdMap[objIds[nContainers - 1]];

                        //add all owners if one of the owners is not in current block, it was a nested case that wasn't picked
                        using (ReadOnlyTransaction trans = new ReadOnlyTransaction(Util.curDb()))
                        {
                            Entity ent = trans.GetObject(topLevelId) as Entity;
                            // Stops when an owner is not an Entity, keeping the last entity id
                            // found.
                            while (ent != null && ent.OwnerId != Util.curDb().CurrentSpaceId)
                            {
                                ent = trans.GetObject(ent.OwnerId) as Entity;
                                if (ent != null)
                                {
                                    topLevelId = ent.Id;
                                }
                            }
                        }

                        newPath = new FullSubentityPath(new ObjectId[] { topLevelId }, e.Highlighted.SubentId);
                    }
                    e.Highlighted = newPath;
                    return;
                }

                // For an entity that is not a clone, nested mode highlights the picked path
                // itself.
                if (nestedSelectionMode)
                {
                    e.Highlighted = e.Picked;
                }
            }
        }

        /// <summary>
        /// Filters objects as they are added during a selection prompt: drops anything with no
        /// interference extension at top level or inside, and anything already in the first set.
        /// </summary>
        private void ed_SelectionAdded(object sender, SelectionAddedEventArgs e)
        {
            // remove any newly selected objects that are not solids or nested within
            SelectionSet ss = e.AddedObjects;
            // A read-only transaction is enough since objects are only inspected here.
            using (ReadOnlyTransaction trans = new ReadOnlyTransaction(Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database))
            {
                int j = 0;
                foreach (SelectedObject resObj in ss)
                {
                    Entity ent = trans.GetObject(resObj.ObjectId) as Entity;
                    DebugUtil.Assert(ent != null, "AcInterfere: Null entity");
                    // The nested check is run with findAll false, so exploded copies are only
                    // looked at and then disposed.
                    if (!HasInterferencePE(ent) && !ContainsNestedInterferencePE(ent, false, null))
                        e.Remove(j);
                    // Filter out previously selected Set1
                    if (firstSetIds != null && firstSetIds.Contains(ent.ObjectId))
                        e.Remove(j);
                    j++;
                }
            }
        }

        /// <summary>
        /// Explodes a block reference, including nested references recursively, to find entities
        /// that carry the interference extension on visible, thawed layers. With findAll false it
        /// stops at the first match; with findAll true it adds every match to clonedObjects.
        /// </summary>
        private static bool ContainsNestedInterferencePE(Entity ent, bool findAll, DBObjectCollection clonedObjects)
        {
            // Only block references are searched; every other entity returns false.
            if (!(ent is BlockReference))
            {
                return false;
            }

            bool bContains = false;
            // The transaction is always aborted in finally, so nothing here changes the database.
            using (Transaction trans = Util.curDb().TransactionManager.StartTransaction())
            {
                try
                {
                    using (DBObjectCollection entitySet = new DBObjectCollection())
                    {
                        // Explode returns new unposted copies in entitySet; the block reference
                        // itself is unchanged.
                        ent.Explode(entitySet);
                        foreach (DBObject dbObj in entitySet)
                        {
                            Entity childEnt = dbObj as Entity;
                            if (childEnt != null && OnSelectableLayer(childEnt))
                            {
                                // A matching child is used directly; others are searched further
                                // in case they are nested references.
                                if (HasInterferencePE(childEnt))
                                {
                                    bContains = true;
                                    // When collecting, matching copies go to clonedObjects and are
                                    // not disposed, since the caller posts them.
                                    if (!findAll)
                                        break;
                                    else
                                        clonedObjects.Add(childEnt);
                                }
                                else if (ContainsNestedInterferencePE(childEnt, findAll, clonedObjects))
                                {
                                    // A match found deeper sets the result; in collect mode the
                                    // inner call has already added its copies.
                                    bContains = true;
                                    if (!findAll)
                                        break;
                                }
                            }
                        }

                        // dispose only the cloned objects
                        if (!findAll)
                        {
                            // In check-only mode none of the copies are needed, so all are
                            // disposed.
                            foreach (DBObject dbObj in entitySet)
                            {
                                dbObj.Dispose();
                            }
                        }
                    }
                }
                catch (AutoCAD.Runtime.Exception e)
                {
                    // Entities that cannot be exploded count as containing nothing; other errors
                    // propagate.
                    if (e.ErrorStatus == ErrorStatus.NotApplicable ||
                        e.ErrorStatus == ErrorStatus.NotImplementedYet)
                    {
                        return false;
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    trans.Abort();
                }
            }

            return bContains;
        }

        /// <summary>
        /// True unless the entity's layer is frozen, hidden or off.
        /// </summary>
        private static bool OnSelectableLayer(Entity ent)
        {
            bool bVisibleSelectable = true;
            // Uses the working database for the layer lookup, not the document database.
            Database db = HostApplicationServices.WorkingDatabase; // use thread safe WorkingDatabase;

            using (ReadOnlyTransaction trans = new ReadOnlyTransaction(db))
            {
                using (LayerTableRecord ltr = (LayerTableRecord)trans.GetObject(ent.LayerId))
                {
                    // Any one of the three flags is enough to exclude the entity.
                    if (ltr.IsFrozen || ltr.IsHidden || ltr.IsOff)
                    {
                        bVisibleSelectable = false;
                    }
                }
            }

            return bVisibleSelectable;
        }

        /// <summary>
        /// Runs one selection prompt with the SelectionAdded filter active and returns the picked
        /// ids, or null on cancel, any other non-OK status or an empty selection. Cancel also sets
        /// cancelForSet.
        /// </summary>
        private ObjectId[] selectAndFilterObjects(string addPrompt, bool settings, bool check)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptSelectionOptions ssopt = new PromptSelectionOptions();
            ssopt.MessageForAdding = addPrompt;
            ssopt.Keywords.Add("Nested", LocalResources.GetString("IDS_INTERFERE_KEYWORD_NESTED"), LocalResources.GetString("IDS_INTERFERE_KEYWORD_NESTED_DISPLAY"));
            // check adds the checK keyword as default, so finishing the prompt without more picks
            // selects checK.
            if (check)
            {
                ssopt.Keywords.Add("checK", LocalResources.GetString("IDS_INTERFERE_KEYWORD_CHECK"), LocalResources.GetString("IDS_INTERFERE_KEYWORD_CHECK_DISPLAY"));
                ssopt.Keywords.Default = "checK";
            }
            // settings adds a keyword that opens the settings form in the middle of the prompt.
            if (settings)
            {
                ssopt.Keywords.Add("Settings", LocalResources.GetString("IDS_INTERFERE_KEYWORD_SETTINGS"), LocalResources.GetString("IDS_INTERFERE_KEYWORD_SETTINGS_DISPLAY"));
            }
            // Keywords are handled inside the prompt by ssopt_KeywordInput rather than ending it.
            ssopt.KeywordInput += new SelectionTextInputEventHandler(this.ssopt_KeywordInput);

            try
            {
                ed.SelectionAdded += new SelectionAddedEventHandler(this.ed_SelectionAdded);
                PromptSelectionResult res = ed.GetSelection(ssopt);
                // Only Cancel sets the flag; the flag is never cleared here, so it lasts for the
                // instance.
                if (res.Status == PromptStatus.Cancel)
                {
                    cancelForSet = true;
                }

                ObjectId[] set = null;
                if (res.Status == PromptStatus.OK && res.Value.Count > 0)
                {
                    set = res.Value.GetObjectIds();
                }
                // Null stands for cancel, error or empty.
                return (res.Status != PromptStatus.OK || res.Value.Count == 0) ? null : set;
            }
            finally
            {
                // Detached in finally so the filter applies only to this prompt.
                ed.SelectionAdded -= new SelectionAddedEventHandler(this.ed_SelectionAdded);
            }
        }

        /// <summary>
        /// Handles keywords typed during a selection prompt without ending it, except checK, which
        /// ends it.
        /// </summary>
        private void ssopt_KeywordInput(object sender, SelectionTextInputEventArgs e)
        {
            if (e.Input.CompareTo("Nested") == 0)
            {
                this.DoNestedSelection(e);
            }
            else if (e.Input.CompareTo("Settings") == 0)
            {
                using (SettingsForm settings = new SettingsForm(this))
                {
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(Autodesk.AutoCAD.ApplicationServices.Application.MainWindow, settings, true);
                }
            }
            else if (e.Input.CompareTo("checK") == 0)
            {
                // Sends a newline to the command line, which finishes the selection prompt with
                // what is already picked.
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("\n", true, false, false);
            }
            else
            {
                DebugUtil.Assert(false, "Keyword not recognized");
                return;
            }
        }

        /// <summary>
        /// Prompts repeatedly for nested entities and adds them to the running selection. Entities
        /// directly in the current space are added as is; entities inside blocks or references are
        /// cloned into the current space and recorded in both clone maps.
        /// </summary>
        private void DoNestedSelection(SelectionTextInputEventArgs e)
        {
            try
            {
                // Set for the whole loop and cleared in finally, so rollover highlighting behaves
                // as nested selection only here.
                this.nestedSelectionMode = true;
                using (ObjectIdCollection oldNestedObjs = new ObjectIdCollection())
                {
                    using (ObjectIdCollection newNestedObjs = new ObjectIdCollection())
                    {
                        // eXit is the default and AllowNone is on, so Enter or eXit returns a
                        // non-OK status and ends the loop.
                        PromptNestedEntityOptions peo = new PromptNestedEntityOptions("\n" + LocalResources.GetString("IDS_INTERFERE_NESTED_PROMPT"), "eXit");
                        peo.AllowNone = true;
                        peo.Keywords.Default = "eXit";
                        Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;

                        List<string> pickedPaths = new List<string>(); // each pick as its containers and the picked id, so that a repeated pick is not cloned again
                        PromptNestedEntityResult per;
                        do
                        {
                            // Any result other than OK ends the loop; null or invalid ids are
                            // skipped without a message.
                            per = ed.GetNestedEntity(peo);
                            if (per.Status == PromptStatus.OK)
                            {
                                if (!per.ObjectId.IsNull)
                                {
                                    if (per.ObjectId.IsValid)
                                    {
                                        string pickedPath = string.Join("/", per.GetContainers()) + "/" + per.ObjectId;
                                        // oldNestedObjs holds clone ids, so an id in it is one of
                                        // this session's own clones picked again.
                                        if (!oldNestedObjs.Contains(per.ObjectId) && !pickedPaths.Contains(pickedPath))
                                        {
                                            using (Transaction trans = Util.curDb().TransactionManager.StartTransaction())
                                            {
                                                Entity pickedEnt = trans.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                                                // Picks without the interference extension are
                                                // reported with the running count and otherwise
                                                // ignored.
                                                if (!HasInterferencePE(pickedEnt))
                                                {
                                                    int totalpicked = oldNestedObjs.Count + newNestedObjs.Count;
                                                    Util.print("\n" + string.Format(LocalResources.GetString("IDS_INTERFERE_ONE_FILTERED_OUT"), totalpicked));
                                                    // In a do-while, continue jumps to the status test,
                                                    // which is OK, so the prompt repeats; the
                                                    // transaction is disposed without commit.
                                                    continue;
                                                }
                                                pickedPaths.Add(pickedPath);

                                                //need to clone objects from the same Block table as the current space to ensure that
                                                //we do not clone from an internally referenced drawing, opened as an xref
                                                if (pickedEnt.OwnerId == Util.curDb().CurrentSpaceId)
                                                {
                                                    // Current-space entities need no clone; they are
                                                    // added to the selection by id.
                                                    newNestedObjs.Add(per.ObjectId);
                                                    pickedEnt.Highlight(); // since we haven't run InterfereObjects yet we need to highlight
                                                                           // the nested entity as it is not part of the stylesset yet
                                                }
                                                else
                                                {
                                                    // per.Transform positions the clone in the current
                                                    // space where the nested entity appears.
                                                    ObjectId cloneId = clonePickedEntity(per.ObjectId, per.Transform);
                                                    if (!cloneId.IsNull)
                                                    {
                                                        ObjectId[] containers = per.GetContainers();
                                                        // The innermost container of the pick is what
                                                        // rollover highlighting resolves to.
                                                        clonedToPickedIdMap[cloneId] = containers[containers.Length - 1];
                                                        // Recording the clone here makes Dispose erase it
                                                        // later.
                                                        nestedIds[cloneId] = per.ObjectId;
                                                        oldNestedObjs.Add(cloneId);
                                                    }
                                                }
                                                trans.Commit();

                                                // Running total of accepted picks, printed after
                                                // each one.
                                                int total = oldNestedObjs.Count + newNestedObjs.Count;
                                                if (total > 1)
                                                {
                                                    Util.print(string.Format(LocalResources.GetString("IDS_INTERFERE_ONE_FOUND_XTOTAL"), total));
                                                }
                                                else
                                                {
                                                    Util.print(LocalResources.GetString("IDS_INTERFERE_ONE_FOUND"));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        } while (per.Status == PromptStatus.OK);

                        // Clones come first, then current-space entities; the array size equals
                        // the two counts.
                        ObjectId[] ids = new ObjectId[oldNestedObjs.Count + newNestedObjs.Count];
                        int iter = 0;
                        if (oldNestedObjs.Count > 0)
                        {
                            foreach (ObjectId id in oldNestedObjs)
                            {
                                ids[iter] = id;
                                iter++;
                            }
                        }

                        if (newNestedObjs.Count > 0)
                        {
                            foreach (ObjectId id in newNestedObjs)
                            {
                                ids[iter] = id;
                                iter++;
                            }
                        }

                        // Adds all accepted ids to the selection prompt in one call.
                        e.AddObjects(ids);
                    }
                }
            }
            finally
            {
                // Cleared even if a prompt throws, so later rollover events are handled normally.
                this.nestedSelectionMode = false;
            }
        }

        /// <summary>
        /// Copies one entity into the current space of the current database, applies the pick
        /// transform, highlights it and returns the copy's id.
        /// </summary>
        internal ObjectId clonePickedEntity(ObjectId id, Matrix3d insertionTransform)
        {
            using (IdMapping mapping = new IdMapping())
            {
                Database db = Util.curDb();
                // This object must be cloned into the current database as the current space. This does not include paper space viewports.
                ObjectId curSpaceId = db.CurrentSpaceId;
                // Falls back to model space when the current space id is null or invalid.
                DebugUtil.Assert(!curSpaceId.IsNull && curSpaceId.IsValid);
                if (curSpaceId.IsNull || !curSpaceId.IsValid)
                {
                    curSpaceId = Util.ModelSpaceId();
                    DebugUtil.Assert(!curSpaceId.IsNull && curSpaceId.IsValid);
                }

                using (ObjectIdCollection osIds = new ObjectIdCollection())
                {
                    osIds.Add(id);
                    // Same database uses a deep clone; an entity from another database, such as an
                    // attached reference, is copied across with a wblock clone.
                    if (id.Database == db)
                    {
                        id.Database.DeepCloneObjects(osIds, curSpaceId, mapping, false);
                    }
                    else
                    {
                        try
                        {
                            // Original reference symbols are restored for the copy and forwarding
                            // symbols put back in finally, even if the copy throws.
                            id.Database.RestoreOriginalXrefSymbols();
                            db.WblockCloneObjects(osIds, curSpaceId, mapping, DuplicateRecordCloning.Ignore, false);
                        }
                        finally
                        {
                            id.Database.RestoreForwardingXrefSymbols();
                        }
                    }
                }

                DebugUtil.Assert(mapping.Contains(id));
                // The mapping pairs the source id with the copy's id in the current database.
                IdPair idPair = mapping[id];
                // A null or invalid copy id is returned without transform or highlighting.
                if (!idPair.Value.IsNull)
                {
                    if (idPair.Value.IsValid)
                    {
                        using (Transaction trans = db.TransactionManager.StartTransaction())
                        {
                            // Opened with openErased true for the transform and highlight.
                            Entity clonedEnt = trans.GetObject(idPair.Value, OpenMode.ForWrite, false, true) as Entity;
                            //transform from entity to viewport before pickfirst movement - reciprocal of insertion transform
                            clonedEnt.TransformBy(insertionTransform);
                            clonedEnt.Highlight(); //highlight picked entities
                            trans.Commit();
                        }
                    }
                }

                // Callers treat a null id as a failed clone and skip it.
                return idPair.Value;
            }
        }
    }
}
