// The game's stand-in (see README): a piece of an entity's behaviour. On the client the entity's
// shape is rebuilt by handing it through every behaviour's OnTesselation in turn.
using Vintagestory.API.Common;

namespace Vintagestory.API.Common.Entities
{
    public abstract partial class EntityBehavior
    {
        public Entity entity;

        protected EntityBehavior(Entity entity)
        {
            this.entity = entity;
        }

        /// <summary>Changes the shape being built: a behaviour that changes it replaces it with a clone
        /// first (and sets shapeIsCloned), and names the elements to leave out in willDeleteElements.</summary>
        public virtual void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
        }
    }

    public partial class Entity
    {
        List<EntityBehavior> behaviors;
        Shape tesselatedShape;

        /// <summary>The entity's behaviours, made from its type when first asked for.</summary>
        public List<EntityBehavior> Behaviors => behaviors ??= CreateBehaviors();

        protected virtual List<EntityBehavior> CreateBehaviors() => [];

        /// <summary>The entity type's shape, before any behaviour changes it.</summary>
        public Shape Shape = new();

        /// <summary>The shape the client draws for this entity: built when first asked for, and again on
        /// each MarkShapeModified.</summary>
        public Shape TesselatedShape
        {
            get
            {
                if (tesselatedShape == null) MarkShapeModified();
                return tesselatedShape;
            }
        }

        public T GetBehavior<T>() where T : EntityBehavior => Behaviors.OfType<T>().FirstOrDefault();

        /// <summary>Rebuilds the drawn shape from the type's shape through every behaviour, on the client
        /// that holds this entity.</summary>
        public virtual void MarkShapeModified()
        {
            (Api as Vintagestory.Client.NoObf.ClientCoreAPI)?.Activate();

            List<EntityBehavior> behaviors = Behaviors;
            Shape shape = Shape;
            bool shapeIsCloned = false;
            string[] willDeleteElements = null;
            foreach (EntityBehavior behavior in behaviors)
                behavior.OnTesselation(ref shape, "entity shape", ref shapeIsCloned, ref willDeleteElements);

            if (willDeleteElements != null)
            {
                if (!shapeIsCloned) shape = shape.Clone();
                shape.RemoveElements(willDeleteElements);
            }
            tesselatedShape = shape;
        }
    }
}
