/*
 * Keeps one process-wide set of five pixel column widths for the blame view, starting from
 * defaults and never going below each column's minimum. Callers change widths through Resize or
 * FitFileColumn. Either one raises the static Changed event only when a width actually moves, so
 * subscribers can push the new geometry into grids with ApplyTo or CreateColumnDefinitions. The
 * nested accessor forwards to the same static state, so every accessor instance sees and changes
 * the same widths.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;

namespace MultiGitGui.App.Views
{
    /// <summary>
    /// Shared column geometry for the blame view's commit header and each file/chunk block,
    /// so the commit row and all lines cells line up pixel-for-pixel.
    /// </summary>
    internal static class BlameViewLayout
    {
        /// <summary>
        /// One entry per grid column, in grid order. Index 4 is the File column that FitFileColumn
        /// grows. With the defaults the row is 786 pixels wide.
        /// </summary>
        private static readonly double[] DefaultWidths = { 90, 150, 90, 56, 400 };
        private static readonly double[] MinWidthsArray = { 60, 80, 70, 40, 120 };
        /// <summary>
        /// Cloned so that resizing never alters DefaultWidths, which ResetForTests copies back
        /// from.
        /// </summary>
        private static readonly double[] Widths = (double[])DefaultWidths.Clone();

        /// <summary>Left padding the line TextBlock (FileTextStyle group) adds inside the File column.</summary>
        internal const double FileColumnPadding = 12;

        /// <summary>
        /// Raised with a null sender because there is no instance. A handler stays attached until
        /// it is removed.
        /// </summary>
        public static event EventHandler? Changed;

        public static double TotalWidth
        {
            get
            {
                double sum = 0;
                for (int i = 0; i < Widths.Length; i++) sum += Widths[i];
                return sum;
            }
        }

        public static double GetWidth(int column) => Widths[column];

        public static double GetMinWidth(int column) => MinWidthsArray[column];

        /// <summary>
        /// Returns the live array as read-only, so values read through it change after later
        /// resizes.
        /// </summary>
        public static IReadOnlyList<double> CurrentWidths => Widths;

        public static IReadOnlyList<double> DefaultWidthsList => DefaultWidths;

        public static IReadOnlyList<double> MinWidthsList => MinWidthsArray;

        /// <summary>
        /// Each read creates a new wrapper, but all wrappers act on the same static widths.
        /// </summary>
        public static BlameViewLayoutAccessor Instance => new BlameViewLayoutAccessor();

        public static void Resize(int column, double width)
        {
            if (column < 0 || column >= Widths.Length)
                throw new ArgumentOutOfRangeException(nameof(column));

            // Requests below the minimum are raised to it; for example, 30 on column 0 becomes 60.
            // There is no upper limit.
            var clamped = Math.Max(MinWidthsArray[column], width);
            // Changes under 0.001 pixel are ignored, so repeating the same width raises no event.
            if (Math.Abs(Widths[column] - clamped) < 0.001)
                return;

            Widths[column] = clamped;
            Changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Grows the File column (only — never shrinks) so the longest visible line fits
        /// unclipped and the row fills at least the viewport.
        /// </summary>
        public static void FitFileColumn(int maxLineChars, double charWidth, double viewportWidth)
        {
            if (maxLineChars < 0) maxLineChars = 0;
            if (charWidth < 0) charWidth = 0;
            if (viewportWidth < 0) viewportWidth = 0;

            // Sum of the four non-File columns, which is 386 with the defaults.
            var fixedColumns = Widths[0] + Widths[1] + Widths[2] + Widths[3];
            var budget = Math.Max(0, viewportWidth - fixedColumns);
            var desired = maxLineChars * charWidth + FileColumnPadding;
            // Example with default widths and a 1000 pixel viewport: the budget is 614, and 80
            // chars at 7 pixels plus 12 padding gives 572, so the target is 614.
            var target = Math.Max(MinWidthsArray[4], Math.Max(budget, desired));

            // The File column only grows here; a smaller target leaves its width unchanged.
            if (target > Widths[4] + 0.001)
            {
                Widths[4] = target;
                Changed?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>Applies the current widths/minimums to an existing (template) ColumnDefinitions.</summary>
        public static void ApplyTo(ColumnDefinitions definitions)
        {
            // The target grid must have exactly five columns, because widths are assigned by
            // index.
            if (definitions.Count != Widths.Length)
                throw new ArgumentException($"Expected {Widths.Length} columns.", nameof(definitions));

            for (int i = 0; i < Widths.Length; i++)
            {
                definitions[i].Width = new GridLength(Widths[i], GridUnitType.Pixel);
                definitions[i].MinWidth = MinWidthsArray[i];
            }
        }

        /// <summary>Creates a fresh ColumnDefinitions reflecting the current widths/minimums.</summary>
        public static ColumnDefinitions CreateColumnDefinitions()
        {
            var definitions = new ColumnDefinitions();
            for (int i = 0; i < Widths.Length; i++)
            {
                definitions.Add(new ColumnDefinition(Widths[i], GridUnitType.Pixel) { MinWidth = MinWidthsArray[i] });
            }
            return definitions;
        }

        /// <summary>
        /// Restores the defaults without raising Changed.
        /// </summary>
        internal static void ResetForTests()
        {
            for (int i = 0; i < Widths.Length; i++)
                Widths[i] = DefaultWidths[i];
        }

        public sealed class BlameViewLayoutAccessor
        {
            public double TotalWidth => BlameViewLayout.TotalWidth;

            public double GetWidth(int column) => BlameViewLayout.GetWidth(column);

            public void Resize(int column, double width) => BlameViewLayout.Resize(column, width);

            public void FitFileColumn(int maxLineChars, double charWidth, double viewportWidth) =>
                BlameViewLayout.FitFileColumn(maxLineChars, charWidth, viewportWidth);

            public void ApplyTo(ColumnDefinitions definitions) => BlameViewLayout.ApplyTo(definitions);

            public ColumnDefinitions CreateColumnDefinitions() => BlameViewLayout.CreateColumnDefinitions();

            /// <summary>
            /// Adding or removing a handler here acts on the static event, so the handler stays
            /// attached after the accessor itself is gone.
            /// </summary>
            public event EventHandler? Changed
            {
                add => BlameViewLayout.Changed += value;
                remove => BlameViewLayout.Changed -= value;
            }
        }
    }
}
