/*
 * Exception carrying a display-ready message and an optional numeric code.
 */
namespace ALDADOR.Core;
public sealed class BriraRixException(string safeMessage, int? code=null):Exception(safeMessage){ public int? Code{get;} = code;}
