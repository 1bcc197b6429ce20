using System.Collections.Generic;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Base for the steps of an expression chain; the base adds no items and returns null.
    /// </summary>
    class Specifier
    {
        /// <summary>
        /// This method adds items to the passed list of items. Depending on the current specifier.
        /// </summary>
        /// <param name="inputItem">This is an data item (spectrum or image, ... ) is feed directly into the created items.</param>
        /// <param name="items">The list where the new items are added.</param>
        /// <param name="lastSpecifier">This indicates whether the specifier is applied on the last data item (spectrum or image) or if there are more specifier in the chain.</param>
        /// <returns>More compiled function may have one input that is a data item, in this case the consuming item is directly returned.</returns>
        internal virtual CompileItem CreateItems(CompileItem inputItem, List<CompileItem> items, bool lastSpecifier)
        {
            return null;
        }

        /// <summary>
        /// This method adds items to the passed stack of items.
        /// A special version of <see cref="CreateItems"/>. This version
        /// is used what creating a process chain for later, not just to directly execute the item.
        /// </summary>
        internal virtual void CreateProcessItems(Stack<CompileItem> items)
        {

        }
    }
}
