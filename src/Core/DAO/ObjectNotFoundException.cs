/*
 * Exception for a missing object; its message reads, for example, "Policy 7 was not found."
 */
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Core.DAO
{
    public class ObjectNotFoundException : BaseException
    {
        public ObjectNotFoundException(string objectName, object id)
            : base(objectName + " " + id + " was not found.", null)
        {
        }
    }
}
