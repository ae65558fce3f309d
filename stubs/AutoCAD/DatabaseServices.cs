// Stands in for the CAD program's API (Autodesk.AutoCAD.DatabaseServices): only the members that AcInterfere
// and the example host call, doing their work plainly. A solid is an axis-aligned box; every object that a
// database holds has a handle, and a transaction that ends without Commit undoes what was added or erased in it.
namespace Autodesk.AutoCAD.DatabaseServices
{
    using Autodesk.AutoCAD.Colors;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;

    public enum OpenMode
    {
        ForRead,
        ForWrite,
        ForNotify
    }

    public enum DuplicateRecordCloning
    {
        Ignore,
        Replace
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database database;
        private readonly long handle;

        internal ObjectId(Database database, long handle)
        {
            this.database = database;
            this.handle = handle;
        }

        public static ObjectId Null
        {
            get { return new ObjectId(); }
        }

        public Database Database
        {
            get { return this.database; }
        }

        internal long Handle
        {
            get { return this.handle; }
        }

        public bool IsNull
        {
            get { return this.database == null; }
        }

        public bool IsValid
        {
            get { return !this.IsNull && this.database.Holds(this.handle); }
        }

        public bool IsErased
        {
            get { return this.IsValid && this.database.GetObject(this).IsErased; }
        }

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return !a.Equals(b);
        }

        public bool Equals(ObjectId other)
        {
            return this.database == other.database && this.handle == other.handle;
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId && this.Equals((ObjectId)obj);
        }

        public override int GetHashCode()
        {
            return this.handle.GetHashCode();
        }

        /// <summary>The handle, in hexadecimal: the host shows and reads objects by it.</summary>
        public override string ToString()
        {
            // AutoCAD prints an ObjectId as its in-memory id in parentheses.
            return this.handle.ToString("X");
        }
    }

    public class ObjectIdCollection : Collection<ObjectId>, IDisposable
    {
        public ObjectIdCollection()
        {
        }

        public ObjectIdCollection(ObjectId[] ids)
            : base(new List<ObjectId>(ids))
        {
        }

        public void Dispose()
        {
        }
    }

    public class DBObjectCollection : Collection<DBObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value)
            : this()
        {
            this.Key = key;
            this.Value = value;
        }

        public ObjectId Key { get; private set; }

        public ObjectId Value { get; private set; }
    }

    public class IdMapping : IDisposable
    {
        private readonly Dictionary<ObjectId, IdPair> pairs = new Dictionary<ObjectId, IdPair>();

        public IdPair this[ObjectId key]
        {
            get { return this.pairs[key]; }
        }

        public bool Contains(ObjectId key)
        {
            return this.pairs.ContainsKey(key);
        }

        internal void Add(IdPair pair)
        {
            this.pairs[pair.Key] = pair;
        }

        public void Dispose()
        {
        }
    }

    public struct SubentityId
    {
    }

    public struct FullSubentityPath
    {
        private readonly ObjectId[] ids;

        public FullSubentityPath(ObjectId[] objectIds, SubentityId subentId)
            : this()
        {
            this.ids = objectIds;
            this.SubentId = subentId;
        }

        public SubentityId SubentId { get; private set; }

        public ObjectId[] GetObjectIds()
        {
            return this.ids ?? new ObjectId[0];
        }
    }

    public class Database
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private readonly List<Transaction> transactions = new List<Transaction>();
        private long nextHandle = 1;

        public Database()
        {
            this.TransactionManager = new TransactionManager(this);
            this.Clayer = this.AddDBObject(new LayerTableRecord { Name = "0" });
            this.CurrentSpaceId = this.AddDBObject(new BlockTableRecord { Name = "*Model_Space" });
            Viewport viewport = new Viewport();
            this.CurrentViewportId = this.AddDBObject(viewport);
            viewport.VisualStyleId = this.AddDBObject(new DBObject());
            this.Interferevpvs = this.AddDBObject(new DBObject());
            this.Interferecolor = Color.FromColorIndex(1);
            this.Cecolor = Color.FromColorIndex(256);
        }

        public TransactionManager TransactionManager { get; private set; }

        public ObjectId CurrentSpaceId { get; private set; }

        public ObjectId Clayer { get; private set; }

        public ObjectId Interferevpvs { get; private set; }

        public Color Interferecolor { get; set; }

        public Color Cecolor { get; set; }

        internal ObjectId CurrentViewportId { get; private set; }

        internal IEnumerable<DBObject> Objects
        {
            get { return this.objects.Values.Where(o => !o.IsErased); }
        }

        /// <summary>Gives the object a handle in this database.</summary>
        public ObjectId AddDBObject(DBObject obj)
        {
            obj.ObjectId = new ObjectId(this, this.nextHandle++);
            this.objects[this.nextHandle - 1] = obj;
            return obj.ObjectId;
        }

        public void DeepCloneObjects(ObjectIdCollection ids, ObjectId ownerId, IdMapping mapping, bool deferTranslation)
        {
            // The deferTranslation argument is ignored and each object is copied member by member,
            // whereas AutoCAD also clones the objects each one owns.
            ownerId.Database.CloneInto(ids, ownerId, mapping);
        }

        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId ownerId, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // The cloning mode and deferTranslation are ignored. A copied block reference keeps
            // pointing at the source database's block definition, whereas AutoCAD's wblock clone
            // copies that definition into the destination too.
            this.CloneInto(ids, ownerId, mapping);
        }

        // Drawings here reference no other drawing: there are no xref symbols to swap.
        public void RestoreOriginalXrefSymbols()
        {
        }

        public void RestoreForwardingXrefSymbols()
        {
        }

        internal bool Holds(long handle)
        {
            return this.objects.ContainsKey(handle);
        }

        internal DBObject GetObject(ObjectId id)
        {
            return this.objects[id.Handle];
        }

        internal ObjectId Find(string handle)
        {
            long value;
            return long.TryParse(handle, NumberStyles.HexNumber, null, out value) && this.Holds(value) ? new ObjectId(this, value) : ObjectId.Null;
        }

        internal void Open(Transaction trans)
        {
            this.transactions.Add(trans);
        }

        internal void Close(Transaction trans, bool commit)
        {
            this.transactions.Remove(trans);
            if (commit && this.transactions.Count > 0)
            {
                this.transactions[this.transactions.Count - 1].Undo.AddRange(trans.Undo);
            }
            else if (!commit)
            {
                for (int i = trans.Undo.Count - 1; i >= 0; i--)
                {
                    trans.Undo[i]();
                }
            }
        }

        /// <summary>Keeps how to undo a change, for the innermost open transaction.</summary>
        internal void Record(Action undo)
        {
            if (this.transactions.Count > 0)
            {
                this.transactions[this.transactions.Count - 1].Undo.Add(undo);
            }
        }

        private void CloneInto(ObjectIdCollection ids, ObjectId ownerId, IdMapping mapping)
        {
            BlockTableRecord owner = (BlockTableRecord)this.GetObject(ownerId);
            foreach (ObjectId id in ids)
            {
                Entity clone = (Entity)id.Database.GetObject(id).Clone();
                owner.AppendEntity(clone);
                this.Record(() => clone.Erase(true));
                mapping.Add(new IdPair(id, clone.ObjectId));
            }
        }
    }

    public class TransactionManager
    {
        private readonly Database database;

        internal TransactionManager(Database database)
        {
            this.database = database;
        }

        public Transaction StartTransaction()
        {
            return new Transaction(this.database);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Database database;
        private bool open = true;

        internal Transaction(Database database)
        {
            this.database = database;
            this.Undo = new List<Action>();
            database.Open(this);
        }

        internal List<Action> Undo { get; private set; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            // The mode is ignored, so an object opened ForRead can still be changed, whereas
            // AutoCAD throws when such an object is modified. AutoCAD also refuses to open an
            // erased object unless openErased is true.
            return id.Database.GetObject(id);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            return id.Database.GetObject(id);
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add)
            {
                this.database.Record(() => obj.Erase(true));
            }
        }

        public void Commit()
        {
            this.End(true);
        }

        public void Abort()
        {
            this.End(false);
        }

        public void Dispose()
        {
            this.End(false);
        }

        private void End(bool commit)
        {
            if (this.open)
            {
                this.open = false;
                this.database.Close(this, commit);
            }
        }
    }

    public class ReadOnlyTransaction : IDisposable
    {
        public ReadOnlyTransaction(Database database)
        {
        }

        public DBObject GetObject(ObjectId id)
        {
            return id.Database.GetObject(id);
        }

        public void Dispose()
        {
        }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database database)
        {
            // This always returns the current space, which here is always model space; AutoCAD
            // returns model space even while a layout's paper space is current.
            return database.CurrentSpaceId;
        }
    }

    public class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; internal set; }

        public ObjectId Id
        {
            get { return this.ObjectId; }
        }

        public ObjectId OwnerId { get; internal set; }

        public bool IsErased { get; private set; }

        /// <summary>
        /// Erasing here needs no open-for-write, whereas AutoCAD requires the object to be open for
        /// write.
        /// </summary>
        public void Erase(bool erasing)
        {
            bool was = this.IsErased;
            this.IsErased = erasing;
            if (!this.ObjectId.IsNull)
            {
                this.ObjectId.Database.Record(() => this.IsErased = was);
            }
        }

        /// <summary>A copy that no database holds yet.</summary>
        public virtual object Clone()
        {
            DBObject clone = (DBObject)this.MemberwiseClone();
            clone.ObjectId = ObjectId.Null;
            clone.OwnerId = ObjectId.Null;
            return clone;
        }

        public void Dispose()
        {
        }
    }

    public class Entity : DBObject
    {
        public ObjectId LayerId { get; set; }

        internal bool IsHighlighted { get; private set; }

        public void Highlight()
        {
            this.IsHighlighted = true;
        }

        public void Unhighlight()
        {
            this.IsHighlighted = false;
        }

        /// <summary>
        /// Entities without an override ignore the transform, whereas in AutoCAD every entity
        /// transforms. Changes made through TransformBy or setters are not undone when a
        /// transaction aborts, unlike in AutoCAD.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform)
        {
        }

        public virtual void Explode(DBObjectCollection entitySet)
        {
            // A solid throws here as well, whereas AutoCAD explodes a solid into simpler entities.
            throw new Runtime.Exception(ErrorStatus.NotApplicable);
        }

        public IntPtr QueryX(RXClass protocolClass)
        {
            return RXObject.GetClass(this.GetType()).QueryX(protocolClass);
        }

        public override object Clone()
        {
            Entity clone = (Entity)base.Clone();
            clone.IsHighlighted = false;
            return clone;
        }

        internal static string Format(string kind, double[] a, double[] b)
        {
            return kind + " " + string.Join(" ", a.Concat(b ?? new double[0]).Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>A solid: an axis-aligned box between two corners.</summary>
    public class Solid3d : Entity
    {
        public Solid3d(double[] corner1, double[] corner2)
        {
            this.MinPoint = corner1.Zip(corner2, Math.Min).ToArray();
            this.MaxPoint = corner1.Zip(corner2, Math.Max).ToArray();
        }

        public double[] MinPoint { get; private set; }

        public double[] MaxPoint { get; private set; }

        public override void TransformBy(Matrix3d transform)
        {
            this.MinPoint = transform.Apply(this.MinPoint);
            this.MaxPoint = transform.Apply(this.MaxPoint);
        }

        public override string ToString()
        {
            return Format("box", this.MinPoint, this.MaxPoint);
        }
    }

    public class Line : Entity
    {
        public Line(double[] startPoint, double[] endPoint)
        {
            this.StartPoint = startPoint;
            this.EndPoint = endPoint;
        }

        public double[] StartPoint { get; private set; }

        public double[] EndPoint { get; private set; }

        public override void TransformBy(Matrix3d transform)
        {
            this.StartPoint = transform.Apply(this.StartPoint);
            this.EndPoint = transform.Apply(this.EndPoint);
        }

        public override string ToString()
        {
            return Format("line", this.StartPoint, this.EndPoint);
        }
    }

    /// <summary>Model space, or a block definition: the entities it owns.</summary>
    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> entities = new List<ObjectId>();

        public string Name { get; set; }

        /// <summary>
        /// The record need not be open for write here, whereas AutoCAD requires it.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            this.ObjectId.Database.AddDBObject(entity);
            entity.OwnerId = this.ObjectId;
            if (entity.LayerId.IsNull)
            {
                entity.LayerId = this.ObjectId.Database.Clayer;
            }
            this.entities.Add(entity.ObjectId);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return this.entities.Where(id => !id.IsErased).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>An insert of a block definition, moved by its displacement.</summary>
    public class BlockReference : Entity
    {
        public BlockReference(ObjectId blockTableRecord, Matrix3d blockTransform)
        {
            this.BlockTableRecord = blockTableRecord;
            this.BlockTransform = blockTransform;
        }

        public ObjectId BlockTableRecord { get; private set; }

        public Matrix3d BlockTransform { get; private set; }

        public override void TransformBy(Matrix3d transform)
        {
            this.BlockTransform = transform * this.BlockTransform;
        }

        /// <summary>Copies of the block's entities, moved where this insert puts them; no database holds them.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            Database db = this.BlockTableRecord.Database;
            foreach (ObjectId id in (BlockTableRecord)db.GetObject(this.BlockTableRecord))
            {
                Entity part = (Entity)db.GetObject(id).Clone();
                part.TransformBy(this.BlockTransform);
                entitySet.Add(part);
            }
        }

        public override string ToString()
        {
            BlockTableRecord block = (BlockTableRecord)this.BlockTableRecord.Database.GetObject(this.BlockTableRecord);
            return Format("insert " + block.Name, this.BlockTransform.Apply(new double[3]), null);
        }
    }

    public class LayerTableRecord : DBObject
    {
        public string Name { get; set; }

        public bool IsOff { get; set; }

        public bool IsFrozen { get; set; }

        public bool IsHidden { get; set; }
    }

    public class Viewport : Entity
    {
        public bool Locked { get; set; }

        internal ObjectId VisualStyleId { get; set; }
    }

    public class ViewTableRecord : DBObject
    {
        public bool PerspectiveEnabled { get; set; }
    }

    /// <summary>
    /// Stands in for the solid modeler's interference check: two boxes whose overlap has volume give that
    /// overlap as a new solid that no database holds; anything but two solids is not applicable.
    /// </summary>
    public class InterferenceProtocolExtension : RXObject
    {
        public Entity[] CreateInterferenceObjects(Entity entity1, Entity entity2, int objectType)
        {
            Solid3d solid1 = entity1 as Solid3d;
            Solid3d solid2 = entity2 as Solid3d;
            if (solid1 == null || solid2 == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotApplicable);
            }

            double[] min = solid1.MinPoint.Zip(solid2.MinPoint, Math.Max).ToArray();
            double[] max = solid1.MaxPoint.Zip(solid2.MaxPoint, Math.Min).ToArray();
            if (min.Zip(max, (a, b) => a < b).All(overlaps => overlaps))
            {
                return new Entity[] { new Solid3d(min, max) };
            }
            return new Entity[0];
        }
    }
}
