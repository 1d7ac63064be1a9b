/*
 * Parses BriraRix replies and reads typed fields from them, turning every structural problem into
 * the same BriraRixException. Parse checks the envelope once: no duplicate keys at any depth, code
 * 1, an object response, and an errorMessage of "none" if present. The accessors then reject
 * missing or mis-shaped fields, and Snapshot uses them to check one operation's state and totals.
 */
using ALDADOR.Core;
using System.Globalization;
using System.Text.Json;

namespace ALDADOR.Infrastructure;

public static class BriraRixParser
{
    public static JsonDocument Parse(string json)
    {JsonDocument? document=null;try
        {document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=32});
            // Duplicate names are rejected at every depth before any value is read.
            RejectDuplicateKeys(document.RootElement);var code=Integer(document.RootElement,"code");
            // checked turns a code outside the int range into an OverflowException, which the
            // second catch reports as an invalid reply.
            if(code!=1)throw new BriraRixException($"BriraRix hat die Anfrage abgelehnt (Code {code}).",checked((int)code));
            var response=Field(document.RootElement,"response");if(response.ValueKind!=JsonValueKind.Object)throw Invalid();
            // A non-string errorMessage makes GetString throw, which also ends in Invalid.
            if(response.TryGetProperty("errorMessage",out var error)&&error.GetString()!="none")throw Invalid();
            return document;
        }catch(BriraRixException){document?.Dispose();throw;}catch(Exception ex)when(ex is JsonException or InvalidOperationException or OverflowException or FormatException)
        {document?.Dispose();throw Invalid();}
    }
    private static void RejectDuplicateKeys(JsonElement element)
    {
        if(element.ValueKind==JsonValueKind.Object)
        {var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var property in element.EnumerateObject())
            {if(!seen.Add(property.Name))throw Invalid();RejectDuplicateKeys(property.Value);}}
        else if(element.ValueKind==JsonValueKind.Array)
        {foreach(var item in element.EnumerateArray())RejectDuplicateKeys(item);}
    }
    public static JsonElement Field(JsonElement element,string name)
    {if(element.ValueKind!=JsonValueKind.Object||!element.TryGetProperty(name,out var value))throw Invalid();return value;}
    /// <summary>
    /// Numbers come back as their raw JSON text, so 12.50 stays "12.50" and later fails Integer.
    /// </summary>
    public static string Text(JsonElement element,string name)=>Field(element,name).ValueKind switch
    {JsonValueKind.String=>Field(element,name).GetString()!,JsonValueKind.Number=>Field(element,name).GetRawText(),_=>throw Invalid()};
    /// <summary>
    /// Only digits with an optional leading sign pass, so spaces, decimals and exponents are
    /// rejected.
    /// </summary>
    public static long Integer(JsonElement element,string name)
    {if(!long.TryParse(Text(element,name),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out var value))throw Invalid();return value;}
    public static bool Boolean(JsonElement element,string name)
    {var value=Field(element,name);if(value.ValueKind is JsonValueKind.True or JsonValueKind.False)return value.GetBoolean();
        if(value.ValueKind==JsonValueKind.String&&bool.TryParse(value.GetString(),out var parsed))return parsed;throw Invalid();
    }
    /// <summary>
    /// NumberStyles.None admits only digits, and the original text is returned, so "007" stays
    /// "007" and ids compare as strings.
    /// </summary>
    public static string OperationId(JsonElement element,string name)
    {var text=Text(element,name);if(!long.TryParse(text,NumberStyles.None,CultureInfo.InvariantCulture,out var value)||value<0)throw Invalid();return text;}
    public static DeviceSnapshot Snapshot(JsonDocument doc,string expectedId)
    {var response=Field(doc.RootElement,"response");var operation=Field(response,"operation");var op=Field(operation,"operation");
        var id=OperationId(op,"operationid");var state=Text(op,"state");
        if(id!=expectedId||state is not ("I" or "Q" or "E" or "F"))throw Invalid();
        var total=Integer(op,"total");var totalIn=Integer(op,"totalin");var totalOut=Integer(op,"totalout");var unavailable=Integer(op,"amountchangenotavailable");
        var snapshot=new DeviceSnapshot(id,state,total,totalIn,totalOut,unavailable,Boolean(operation,"withError"),DateTimeOffset.UtcNow);
        // A valid snapshot has a positive total, non-negative paid-in and unavailable change, and
        // a paid-out value of zero or below.
        if(snapshot.Total<=0||snapshot.TotalIn<0||snapshot.TotalOut>0||snapshot.TotalOut==long.MinValue||snapshot.ChangeUnavailable<0)throw Invalid();
        return snapshot;
    }
    private static BriraRixException Invalid()=>new("BriraRix-Antwort unvollständig oder ungültig. Zahlung bleibt ungeklärt.");
}
