// The game's stand-in (see README): an entity shape as a tree of named elements. Gear is attached by
// step-parenting its elements under the body element it names; nothing is drawn.
namespace Vintagestory.API.Common
{
    public partial class Shape
    {
        public Shape Clone() => new() { Elements = Elements.Select(element => element.Clone()).ToArray() };

        /// <summary>Searches the whole tree, depth first.</summary>
        public ShapeElement GetElementByName(string name) => Find(Elements, name);

        static ShapeElement Find(ShapeElement[] elements, string name)
        {
            foreach (ShapeElement element in elements)
            {
                if (element.Name == name) return element;
                ShapeElement found = Find(element.Children, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Adds a copy of every root element of the gear shape as a child of the element its
        /// StepParentName names, or as a root element when that element is missing.</summary>
        public void StepParentShape(Shape gearShape)
        {
            foreach (ShapeElement gearElement in gearShape.Elements)
            {
                ShapeElement parent = gearElement.StepParentName == null ? null : GetElementByName(gearElement.StepParentName);
                if (parent != null) parent.Children = [.. parent.Children, gearElement.Clone()];
                else Elements = [.. Elements, gearElement.Clone()];
            }
        }

        /// <summary>Removes every element, anywhere in the tree, whose name is listed.</summary>
        public void RemoveElements(string[] names)
        {
            Elements = Remove(Elements, names);
        }

        static ShapeElement[] Remove(ShapeElement[] elements, string[] names)
        {
            foreach (ShapeElement element in elements) element.Children = Remove(element.Children, names);
            return elements.Where(element => !names.Contains(element.Name)).ToArray();
        }

        /// <summary>The names of all elements, depth first.</summary>
        public IEnumerable<string> ElementNames() => Names(Elements);

        static IEnumerable<string> Names(ShapeElement[] elements) =>
            elements.SelectMany(element => Names(element.Children).Prepend(element.Name));
    }

    public partial class ShapeElement
    {
        public string StepParentName;
        public ShapeElement[] Children = [];

        public ShapeElement Clone() => new()
        {
            Name = Name,
            From = From,
            To = To,
            StepParentName = StepParentName,
            Children = Children.Select(child => child.Clone()).ToArray()
        };
    }
}
