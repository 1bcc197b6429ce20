/*
 * Adds an extract step for one region index to a compiled processing chain.
 */
using System.Collections.Generic;
using MediaCy.IQL.Operations;

namespace TorleTo.DataProcessing
{
    class ExtractionSpecifier : Specifier
    {
        internal int ROI
        {
            get;
            private set;
        }
        internal ExtractionSpecifier(int region)
        {
            ROI = region;
        }
        /// <summary>
        /// Items are added in call order: the function, then the input item if one was given, then
        /// the region constant; only a step that is not last returns a historical process item as
        /// the next step's input.
        /// </summary>
        internal override CompileItem CreateItems(CompileItem inputItem, List<CompileItem> items, bool lastSpecifier)
        {
            CompiledFunction function = new CompiledFunction("extract", 0, 2, !lastSpecifier);
            items.Add(function);
            if (inputItem != null)
            {
                items.Add(inputItem);
            }
            items.Add(new CompiledConstant(ROI, 0));
            if (!lastSpecifier)
            {
                return new CompiledHistoricalProcessItem(-1);
            }
            return null;
        }

        internal override void CreateProcessItems(Stack<CompileItem> items)
        {
            // These are pushed onto a stack, so popping yields the constant first and the function
            // last.
            items.Push(new CompiledFunction("extract", 0, 2, false));
            items.Push(new CompiledHistoricalProcessItem(-1));
            items.Push(new CompiledConstant(ROI, 0));
        }
    }
}
