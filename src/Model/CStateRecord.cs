/*
 * Declares an empty type with a parameterless constructor and no state.
 */
using Koercitimeter.Common;

namespace Koercitimeter.Model
{
    public class CStateRecord 
    {
        public CStateRecord()
        {
        }
    }
}
