using System.Text.Json;
using System.Text.Json.Serialization;

namespace LORDETEC.Civil3D.Common.Types;


/// <summary>
/// Enum to decide which JSON operation to perform: Serialize or Deserialize.
/// </summary>
public enum JsonServiceProcessType
{
    /// <summary>
    /// Only two operations exist; any other integer cast to this enum matches neither name.
    /// </summary>
    Serialize,

    Deserialize
}
