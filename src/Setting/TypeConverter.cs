using System.Collections.Generic;
using System.Linq;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// You are no doubt asking yourself why this class exists.  This is neccessary, because we define the constraints as such:  
    /// class ConstraintDependantOnSignalType<T> : GenericCollectionConstraint<SignalType>
    /// Now we define it this way so that the @T, which user will pick the define camera will cover all the needed constraints between the
    /// and T in the camera model.  
    /// 
    /// Now the issue here is that although we cover it for the individual setting, we did not do it for when it is enumerated, so
    /// someone might not be able to defin ConstraintDependantOnSignalType<SignalDerived, TDerived> or something like this, so I need to cover
    /// the return as such: 
    /// 
    /// IEnumerable<ConstraintDependantOnSignalType<SignalDerived, TDerived>> ret = new List<...>();
    /// 
    /// The I have to return it as such:
    /// return ret;
    /// 
    /// In this way we cover it for any future setting return methods that are dependant on these generic constraints.
    /// </summary>
    public static class TypeConverter
    {
        /// <summary>
        /// Copies into a new List so a sequence of a derived type can be returned where a sequence
        /// of the base type is expected; an empty input gives an empty list.
        /// </summary>
        public static IEnumerable<TBase> ConvertCollection<TDerived, TBase>(IEnumerable<TDerived> from)
            where TDerived : TBase
        {
            List<TBase> list = new List<TBase>();
            
            foreach(var i in from)
            {
                // The TDerived : TBase constraint makes this an implicit reference or boxing
                // conversion, so no cast can fail here.
                list.Add(i);  // with the generic restriction, this should be possible.
            }

            return list;
        }
    }
}
