using Common.Enum;
using System;

namespace Common.Model
{
    /// <summary>
    /// A message the server hands to its functions: its type picks the function, its subtype
    /// tells what model it carries.
    /// </summary>
    public class MsgModels
    {
        public MsgType Type { get; set; }
        public MsgSubType SubType { get; set; }
        public object Model { get; set; }

        public bool CheckTypes(MsgSubType subType)
        {
            return SubType == subType;
        }

        /// <summary>
        /// Gives the carried model when it is a T. Otherwise returns false, or throws when
        /// throwOnError is set.
        /// </summary>
        public bool TryGetModel<T>(out T model, bool throwOnError)
        {
            if (Model is T typed)
            {
                model = typed;
                return true;
            }

            if (throwOnError)
            {
                throw new InvalidCastException($"The message does not carry a {typeof(T).Name}.");
            }

            model = default;
            return false;
        }
    }
}
