/*
 * Turns an ObjectDetectionType into display text from its enum name, adding a suffix only for the
 * None value.
 */
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common
{
    public class ObjectDetectionUtils
    {
        // ObjectDetectionType.None results in "None Found"
        public static string ConcatNoneDetected(ObjectDetectionType detection)
        {
            return detection == ObjectDetectionType.None ? $"{detection} {"Found"}" : detection.ToString();
        }

    }
}
