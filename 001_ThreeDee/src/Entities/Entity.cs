/*
 * Holds a tree of scene objects, each with a local Transform, a bounding box and a child list that
 * is created only when first needed. Update, Draw and CastRay walk the tree recursively, locking
 * each node's child list while visiting it. Draw and CastRay pass the accumulated transform down,
 * multiplied as local times parent. Position, Rotation and Scale are views over Transform, and
 * Scale is also kept in its own field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Xna.Framework;

namespace ThreeDee.Entities {
    public class Entity : IDisposable {
        /// <summary>
        /// This is null until the first child is added, and every access in this class either
        /// checks for null or creates the list first.
        /// </summary>
        protected List<Entity> children;
        private Vector3 scale;

        [Browsable(false)]
        public Matrix Transform { get; set; }

        [Browsable(false)]
        public BoundingBox BoundingBox { get; set; }

        [Browsable(false)]
        public Entity Parent { get; private set; }

        /// <summary>
        /// Multiplies up the Parent chain, so with XNA's row vectors a point is transformed by this
        /// entity first and by the root last.
        /// </summary>
        public Matrix GetAbsoluteTransform() {
            if (Parent == null) {
                return Transform;
            }
            return this.Transform * Parent.GetAbsoluteTransform();
        }

        [Browsable(false)]
        public Vector3 Position {
            get {
                return Transform.Translation;
            }
            set {
                // Matrix is a struct, so a copy is changed and written back whole, and only its
                // translation row differs.
                var mat = Transform;
                mat.Translation = value;
                Transform = mat;
            }
        }

        [Browsable(false)]
        public Quaternion Rotation {
            get {
                return Quaternion.CreateFromRotationMatrix(Transform);
            }
            set {
                // Rebuilds the matrix as scale, then rotation, then the current translation, using
                // the stored scale field.
                Transform = Matrix.CreateScale(Scale) * Matrix.CreateFromQuaternion(value) * Matrix.CreateTranslation(Transform.Translation);
            }
        }

        [Browsable(false)]
        public Vector3 Scale {
            get {
                return scale;
            }
            set {
                // The field is stored first because the rebuild below reads Scale. The rotation is
                // recovered from the current matrix.
                scale = value;
                Transform = Matrix.CreateScale(Scale) * Matrix.CreateFromQuaternion(Rotation) * Matrix.CreateTranslation(Transform.Translation);
            }
        }

        public bool Visible { get; set; }

        public Entity() {
            Visible = true;
            this.children = null;
            // Transform must be set before Scale, because the Scale setter reads Rotation and
            // translation from it. With identity, both stay neutral and Transform remains
            // identity.
            Transform = Matrix.Identity;
            Scale = new Vector3(1, 1, 1);
        }

        public virtual void Dispose() {
            ClearDisposeChildren();
        }

        public void ClearDisposeChildren() {
            if (children != null) {
                // Children are disposed while the lock is held, and the list is then emptied but
                // stays allocated.
                lock (children) {
                    foreach (var c in children) {
                        c.Dispose();
                    }
                    children.Clear();
                }
            }
        }

        public void AddChild(Entity entity) {
            if (children == null) {
                // CompareExchange installs a new list only if none is there yet, so two threads
                // racing here end up locking the same list.
                Interlocked.CompareExchange(ref children, new List<Entity>(), null);
            }

            lock (children) {
                children.Add(entity);
            }
            // Parent is the link that GetAbsoluteTransform follows.
            entity.Parent = this;
        }

        public void AddChildren(IEnumerable<Entity> entitys) {
            if (children == null) {
                Interlocked.CompareExchange(ref children, new List<Entity>(), null);
            }

            lock (children) {
                children.AddRange(entitys);
            }
        }

        public void AddChildFirst(Entity entity) {
            if (children == null) {
                Interlocked.CompareExchange(ref children, new List<Entity>(), null);
            }

            lock (children) {
                children.Insert(0, entity);
            }
        }

        public void RemoveChild(Entity entity) {
            if (children == null) {
                return;
            }

            lock (children) {
                children.Remove(entity);
            }
            // Parent is cleared only if it still points here, so an entity already moved under
            // another parent keeps that link.
            if (entity.Parent == this) {
                entity.Parent = null;
            }
        }

        public virtual void Update(GameTime gameTime) {
            if (children != null) {
                lock (children) {
                    foreach (var c in children) {
                        c.Update(gameTime);
                    }
                }
            }
        }

        public void OrderChildrenBy<TKey>(Func<Entity, TKey> keySelector) {
            if (children != null) {
                lock (children) {
                    // Sorts within the same list, so every caller keeps locking one instance.
                    var sorted = children.OrderBy(keySelector).ToList();
                    children.Clear();
                    children.AddRange(sorted);
                }
            }
        }

        public virtual void Draw(ModelRenderer drawer, Camera camera, Matrix transform) {
            // An invisible entity hides its whole subtree, because children are drawn only from
            // here.
            if (!Visible) {
                return;
            }

            // This local-times-parent transform is handed to every child as its parent transform.
            var combinedTransform = this.Transform * transform;
            if (children != null) {
                lock (children) {
                    foreach (Entity m in DrawOrder(camera)) {
                        m.Draw(drawer, camera, combinedTransform);
                    }
                }
            }
        }

        public virtual void DrawBoundingBox(ModelRenderer drawer, Camera camera, Matrix transform, Color color) {
            ModelHelper.DebugDraw(drawer.Graphics, camera, transform, BoundingBox, color);
        }

        protected virtual IEnumerable<Entity> DrawOrder(Camera camera) {
            // This function determines the order in which child entities are drawn. Override to change the order.

            return children;
        }

        protected virtual void CreateBoundingBox() {
        }

        /// <summary>
        /// Queries the entity's subtree for all T entities intersecting a given ray. 
        /// The query is recursive in T, meaning if a model registers as a T and its child model
        /// also registers as a T, then if the ray intersects the child model, both the parent and the child
        /// will be queried.
        /// </summary>
        /// <typeparam name="T">The supertype of the entities composing this one's subtree. Can be Entity.</typeparam>
        public virtual IEnumerable<EntityDistance> CastRay<T>(Ray ray, Matrix transform) where T : Entity {
            // The transform argument is the accumulated transform of the ancestors, and children
            // are queried before this entity. Because this is an iterator, the lock on children
            // stays held while the caller consumes the children's results.
            var combinedTransform = Transform * transform;

            if (children != null) {
                lock (children) {
                    foreach (var c in children) {
                        foreach (EntityDistance e in c.CastRay<T>(ray, combinedTransform)) {
                            yield return e;
                        }
                    }
                }
            }

            if (this is T) {
                // Transform ray into model space
                var inverseTransform = Matrix.Invert(combinedTransform);
                var origin = Vector3.Transform(ray.Position, inverseTransform);
                var modelRay = new Ray(origin, Vector3.TransformNormal(ray.Direction, inverseTransform));

                var distance = BoundingBox.Intersects(modelRay);
                if (distance.HasValue) {
                    yield return new EntityDistance() { Entity = this, Distance = distance.Value };
                }
            }
        }
    }
}
