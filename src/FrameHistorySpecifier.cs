/*
 * Adds a frame-history step to a compiled processing chain that selects frames by absolute or
 * relative position together with a window flag.
 */
using System.Collections.Generic;
using MediaCy.IQL.Operations;

namespace TorleTo.DataProcessing
{
    class FrameHistorySpecifier : Specifier
    {
        internal int? AbsoluteFrame
        {
            get;
            private set;
        }

        internal int? RelativeFrame
        {
            get;
            private set;
        }

        internal int? StepSize
        {
            get;
            private set;
        }

        internal bool? Windowed
        {
            get;
            private set;
        }

        /// <summary>
        /// Each selector may be null; the constructor stores them as given without checking them.
        /// </summary>
        internal FrameHistorySpecifier(int? absoluteFrame, int? relativeFrame, int? stepSize, bool? windowed)
        {
            AbsoluteFrame = absoluteFrame;
            RelativeFrame = relativeFrame;
            StepSize = stepSize;
            Windowed = windowed;
        }

        /// <summary>
        /// The function comes first, then the input item if one was given, then a history item
        /// built from the absolute frame, relative frame and window flag; a step that is not last
        /// returns a historical process item for the next specifier.
        /// </summary>
        internal override CompileItem CreateItems(CompileItem inputItem, List<CompileItem> items, bool lastSpecifier)
        {
            CompiledFunction function = new CompiledFunction("framehistory", 0, 2, !lastSpecifier);
            items.Add(function);
            if (inputItem != null)
            {
                items.Add(inputItem);
            }
            items.Add(new CompiledHistoryItem(AbsoluteFrame, RelativeFrame, Windowed));
            if (!lastSpecifier)
            {
                return new CompiledHistoricalProcessItem(-1);
            }
            return null;
        }

        internal override void CreateProcessItems(Stack<CompileItem> items)
        {
            // Because this is a stack, the history item is popped before the historical item and
            // the function.
            items.Push(new CompiledFunction("framehistory", 0, 2, false));
            items.Push(new CompiledHistoricalProcessItem(-1));
            items.Push(new CompiledHistoryItem(AbsoluteFrame, RelativeFrame, Windowed));
        }
    }
}
