/*
 * Marks the SVG node of each report object with container attributes and, when the object sits in
 * a container that clips its children, wraps the node in a group clipped to that container's
 * rectangle. Owner finds the container instance on the same page whose band, row, group and
 * placement offset match the child's. Wrap uses that owner to build the clip. Each clip-path
 * definition is added to the root only once per container instance, tracked through the clips set
 * that callers pass in.
 */
using System.Globalization;
using System.Xml.Linq;

namespace WebRaporMotoru;

internal static class ReportContainerDrawing
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    internal static PreparedObject? Owner(PreparedPage page, PreparedObject child)
    {
        var containerIdentity = child.Definition.ContainerId;
        if (containerIdentity is null) return null;
        // This is the shift from the defined position to the placed position. A container instance
        // matches only if it moved by the same amount. For example, a child defined at X 10 and
        // placed at 110 gives 100, so its container defined at 0 must sit at 100.
        var relativeX = child.X - child.Definition.X;
        var relativeY = child.Y - child.Definition.Y;
        return page.Objects.FirstOrDefault(other => other.Definition is ReportContainerObject
            && other.Definition.Id == containerIdentity
            && other.BandId == child.BandId
            && other.RowIndex == child.RowIndex
            && other.GroupId == child.GroupId
            && other.GroupStart == child.GroupStart
            && other.X - other.Definition.X == relativeX
            && other.Y - other.Definition.Y == relativeY);
    }

    internal static XElement Wrap(XElement root, HashSet<string> clips, PreparedPage page, PreparedObject prepared, XElement node)
    {
        if (prepared.Definition is ReportContainerObject)
        {
            node.Add(new XAttribute("data-report-container", "true"));
            return node;
        }
        var identity = prepared.Definition.ContainerId;
        if (identity is null) return node;
        node.Add(new XAttribute("data-report-container-id", identity));
        var owner = Owner(page, prepared);
        if (owner?.Definition is not ReportContainerObject container || !container.ClipChildren) return node;
        // If InstanceId is null, the key falls back to the container Id, so such instances share
        // one clip id.
        var ownerKey = owner.InstanceId ?? container.Id;
        var clipIdentity = "container_clip_" + ownerKey;
        // HashSet.Add returns false for a key already seen, so each clip definition is written to
        // the root once and later children reuse it.
        if (clips.Add(clipIdentity))
        {
            root.Add(new XElement(Svg + "defs",
                new XElement(Svg + "clipPath",
                    new XAttribute("id", clipIdentity),
                    new XElement(Svg + "rect",
                        new XAttribute("x", N(owner.X)),
                        new XAttribute("y", N(owner.Y)),
                        new XAttribute("width", N(container.Width)),
                        new XAttribute("height", N(container.Height))))));
        }
        return new XElement(Svg + "g", new XAttribute("clip-path", "url(#" + clipIdentity + ")"), node);
    }
    /// <summary>
    /// Invariant culture keeps the decimal point as '.' in SVG numbers.
    /// </summary>
    private static string N(decimal number) => number.ToString(CultureInfo.InvariantCulture);
}
