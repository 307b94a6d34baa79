using System;

namespace FENDANIX
{
    // The name pill on a card or row (the name and its tags): as wide as its text, but the name is narrowed to leave room for the tags when it does not fit
    internal sealed class NameRow : System.Windows.Controls.Panel
    {
        double tags;

        /// <summary>
        /// Children[0] is the name and every later child is a tag. The total tag width is kept in
        /// the tags field for ArrangeOverride, so Arrange relies on a Measure having run with the
        /// same children.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size room)
        {
            tags = 0;
            var height = 0d;
            // Tags are measured first and always at full width, because the room left for the name
            // depends on their total.
            for (var child = 1; child < Children.Count; child++)
            {
                Children[child].Measure(new System.Windows.Size(double.PositiveInfinity, room.Height));
                tags += Children[child].DesiredSize.Width; height = Math.Max(height, Children[child].DesiredSize.Height);
            }

            if (Children.Count == 0) return new System.Windows.Size(0, 0);
            // The name gets only what the tags leave. For example, with room 200 and tags 60 wide,
            // the name is measured in 140, and in 0 when the tags alone exceed the room. With
            // unbounded room the name is measured unbounded.
            Children[0].Measure(
                new System.Windows.Size(double.IsInfinity(room.Width) ? double.PositiveInfinity : Math.Max(0, room.Width - tags),
                room.Height));
            height = Math.Max(height, Children[0].DesiredSize.Height);
            var width = Children[0].DesiredSize.Width + tags;
            // With bounded room the panel never asks for more than it was offered, even when the
            // tags alone are wider.
            return new System.Windows.Size(double.IsInfinity(room.Width) ? width : Math.Min(width, room.Width), height);
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size size)
        {
            if (Children.Count == 0) return size;
            // The name is narrowed again here because the final size can be smaller than the room
            // it was measured in. For example, with size 180 and tags 60, a name that wanted 150
            // is arranged in 120.
            var nameWidth = Math.Min(Children[0].DesiredSize.Width, Math.Max(0, size.Width - tags));
            var x = nameWidth;
            Children[0].Arrange(new System.Windows.Rect(0, 0, nameWidth, size.Height));
            // Tags sit directly after the name's actual width, not its desired width, so no gap
            // opens when the name is narrowed.
            for (var i = 1; i < Children.Count; i++)
            {
                var tagWidth = Children[i].DesiredSize.Width;
                // Each tag is centred vertically in the row at its own desired height.
                Children[i].Arrange(new System.Windows.Rect(x, (size.Height - Children[i].DesiredSize.Height) / 2, tagWidth, Children[i].DesiredSize.Height));
                x += tagWidth;
            }

            return size;
        }
    }
}
