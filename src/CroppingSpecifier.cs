/*
 * Adds a crop step to a compiled processing chain, taking its input from the given item or from
 * the previous step, and its areas from the stored list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleTo.DataStorage;
using MediaCy.IQL.Operations;

namespace TorleTo.DataProcessing
{
    class CroppingSpecifier : Specifier
    {
        internal List<CroppingArea> CroppingAreas
        {
            get;
            private set;
        }
        internal CroppingSpecifier(List<CroppingArea> cropAreas)
        {
            CroppingAreas = cropAreas;
            // List.Reverse works in place, and the constructor keeps the caller's list object, so
            // the caller's list ends up reversed too.
            CroppingAreas.Reverse();
        }

        internal override CompileItem CreateItems(CompileItem inputItem, List<CompileItem> items, bool lastSpecifier)
        {
            CompiledFunction function = new CompiledFunction("crop", 0, 2, !lastSpecifier, null);
            items.Add(function);
            if (inputItem != null)
            {
                items.Add(inputItem);
            }
            items.Add(new CompiledCropAreas(CroppingAreas));
            // A step that is not last returns a historical process item for the next specifier to
            // take as its input.
            if (!lastSpecifier)
            {
                return new CompiledHistoricalProcessItem(-1);
            }
            return null;
        }

        internal override void CreateProcessItems(Stack<CompileItem> items)
        {
            items.Push(new CompiledFunction("crop", 0, 2, false, null));
            items.Push(new CompiledHistoricalProcessItem(-1));
            items.Push(new CompiledCropAreas(CroppingAreas));
        }
    }
}
