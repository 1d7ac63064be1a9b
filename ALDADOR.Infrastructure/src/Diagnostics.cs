/*
 * Builds a diagnostics view and export package from a data folder's payment journals, JSON-lines
 * logs and OCR capture files. Read gathers payment records into history entries with German status
 * text, keeps the last log lines and counts unreadable files. Export takes a snapshot from Read
 * and writes a zip with logs, OCR files, payments as JSON and CSV, range metadata and an info
 * text. An optional UTC range filters payments by creation time, log lines by their "at" field and
 * OCR pairs by "CapturedAt". The zip is built in a temporary file and moved into place only after
 * every entry is written.
 */
using System.Globalization; using System.IO.Compression; using System.Text.Json; using ALDADOR.Core; namespace ALDADOR.Infrastructure;
/// <summary>
/// Maps each payment state to its German display label. A value outside the listed states, such as
/// a cast integer, falls through to "Unbekannt".
/// </summary>
public static class Diagnostics{public static string Status(PaymentState state)=>state switch{PaymentState.Starting=>"Wird gestartet",PaymentState.AwaitingAcknowledge=>"Start wird bestätigt",PaymentState.Queued=>"Gestartet",PaymentState.AcceptingCash=>"Wartet auf Einzahlung",PaymentState.Dispensing=>"Geldausgabe",PaymentState.CancelRequested=>"Abbruch / Rückzahlung",PaymentState.OutcomeUnknown=>"Geräteabgleich erforderlich",PaymentState.NeedsAttention=>"Klärung erforderlich",PaymentState.Paid=>"Bezahlt",PaymentState.Cancelled=>"Abgebrochen",PaymentState.Failed=>"Fehlgeschlagen",PaymentState.ActionsRunning=>"Kassenabschluss läuft",PaymentState.ActionsUncertain=>"Bezahlt · Kassenabschluss prüfen",PaymentState.Completed=>"Erfolgreich",_=>"Unbekannt"};
/// <summary>
/// History journals are listed first and active.json is appended last. Because entries are keyed by
/// LocalId, the active record replaces a history record with the same id.
/// </summary>
public static DiagnosticsSnapshot Read(string folder, CancellationToken cancellationToken=default){var payments=new Dictionary<string,PaymentHistoryEntry>();int invalid=0;var historyFolder=Path.Combine(folder,"journal","history");var journals=(Directory.Exists(historyFolder)?Directory.GetFiles(historyFolder,"*.json").ToList():[]);journals.Add(Path.Combine(folder,"journal","active.json"));
// Files that are missing at read time are skipped without counting. A record is rejected as
// invalid unless it has a CreatedAt timestamp, Version 1, a LocalId of 32 hex digits without
// hyphens, a non-zero amount other than long.MinValue, a Connection and a defined state.
foreach(var path in journals){cancellationToken.ThrowIfCancellationRequested();if(!File.Exists(path))continue;try{using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);using var document=JsonDocument.Parse(stream);if(!DiagnosticDateRange.TryTimestamp(document.RootElement,"CreatedAt",out _))throw new JsonException("Missing payment timestamp");var record=JsonSerializer.Deserialize<PaymentRecord>(document.RootElement.GetRawText());if(record is null||record.Version!=1||!Guid.TryParseExact(record.LocalId,"N",out _)||record.AmountCents==0||record.AmountCents==long.MinValue||record.Connection is null||!Enum.IsDefined(record.State))throw new JsonException();
// Negative amounts are refunds, so -500 becomes "Rückzahlung · " plus the status label. Only I/O,
// access and JSON errors are counted in invalid; any other exception ends Read.
payments[record.LocalId]=new(record.LocalId,record.CreatedAt,record.AmountCents,(record.AmountCents<0?"Rückzahlung · ":"")+Status(record.State),record.Connection.Demo?"Demo":"BriraRix",record.OperationId??"—",record.Message,record.OcrConfidence);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){invalid++;}}
// Logs are read oldest first by write time into a queue capped at 2000 lines, so the text ends
// with the newest 2000 lines across all files.
var lines=new Queue<string>();foreach(var log in LogFiles(folder).OrderBy(File.GetLastWriteTimeUtc)){try{using var stream=new FileStream(log,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);using var reader=new StreamReader(stream);while(reader.ReadLine() is {} line){cancellationToken.ThrowIfCancellationRequested();lines.Enqueue(line);if(lines.Count>2000)lines.Dequeue();}}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){invalid++;}}
// Payments are returned newest first, with the count of unreadable journals and logs.
return new([.. payments.Values.OrderByDescending(p=>p.CreatedAt)], string.Join(Environment.NewLine,lines), invalid);}
/// <summary>
/// Only the current aldador.jsonl and rotated files with a purely numeric extension are included.
/// </summary>
private static IEnumerable<string> LogFiles(string folder){var logs=Path.Combine(folder,"logs");return Directory.Exists(logs)?Directory.GetFiles(logs,"aldador.jsonl*").Where(p=>Path.GetFileName(p)=="aldador.jsonl"||int.TryParse(Path.GetExtension(p).TrimStart('.'),out _)):Array.Empty<string>();}
/// <summary>
/// When maximumBytes is set, every entry shares a 209,715,200-byte (200 × 1024 × 1024) unpacked
/// budget, and a 2001st entry throws DiagnosticPackageTooLargeException. Without a limit, neither
/// check applies. The invalid count here is separate from the snapshot's UnreadableFiles.
/// </summary>
public static void Export(string folder,string destination,DiagnosticsSnapshot snapshot,long?maximumBytes=null,CancellationToken cancellationToken=default,DiagnosticDateRange? range=null,string? appVersion=null){int invalid=0;var payments=range is null?snapshot.Payments:snapshot.Payments.Where(p=>range.Contains(p.CreatedAt)).ToArray();var temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var limited=new DiagnosticOutputStream(output,maximumBytes,cancellationToken)){using var zip=new ZipArchive(limited,ZipArchiveMode.Create);int entryCount=0;var unpackedBudget=maximumBytes is null?null:new DiagnosticWriteBudget(200*1024*1024);Stream Entry(string name){if(++entryCount>2000&&maximumBytes is not null)throw new DiagnosticPackageTooLargeException();return new DiagnosticOutputStream(zip.CreateEntry(name).Open(),null,cancellationToken,unpackedBudget);}
// Without a range, logs are copied byte for byte. With a range, each line must parse as JSON with
// an "at" timestamp inside the range; malformed or untimed lines are dropped and counted.
foreach(var log in LogFiles(folder)){using var target=Entry("logs/"+Path.GetFileName(log));using var source=new FileStream(log,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);if(range is null){source.CopyTo(target);continue;}using var reader=new StreamReader(source);using var writer=new StreamWriter(target,new System.Text.UTF8Encoding(false));while(reader.ReadLine() is {} line){cancellationToken.ThrowIfCancellationRequested();try{using var document=JsonDocument.Parse(line);if(!DiagnosticDateRange.TryTimestamp(document.RootElement,"at",out var at)){invalid++;continue;}if(range.Contains(at))writer.WriteLine(line);}catch(JsonException){invalid++;}}}
// Only the .json side of an OCR pair decides selection: a matching CapturedAt adds both the JSON
// and its same-named .png. Files deleted after listing are ignored.
var ocrFiles=OcrFailureStore.Files(folder).Concat(OcrFailureStore.Files(folder,true)).ToArray();var selected=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(range is not null)foreach(var ocr in ocrFiles.Where(f=>Path.GetExtension(f).Equals(".json",StringComparison.OrdinalIgnoreCase))){cancellationToken.ThrowIfCancellationRequested();try{using var json=new FileStream(ocr,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);using var document=JsonDocument.Parse(json);if(!DiagnosticDateRange.TryTimestamp(document.RootElement,"CapturedAt",out var capturedAt)){invalid++;continue;}if(range.Contains(capturedAt)){selected.Add(ocr);selected.Add(Path.ChangeExtension(ocr,".png"));}}catch(FileNotFoundException){}catch(JsonException){invalid++;}}
// The entry name keeps the parent folder name, so OCR files from the two listings don't collide.
foreach(var ocr in ocrFiles.Where(f=>range is null||selected.Contains(f))){try{using var source=new FileStream(ocr,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);using var target=Entry(Path.GetFileName(Path.GetDirectoryName(ocr))+"/"+Path.GetFileName(ocr));source.CopyTo(target);}catch(FileNotFoundException){}}
// The payments file honours the range, while the info text still reports the snapshot's unreadable
// count.
using(var stream=Entry("zahlungen.json"))JsonSerializer.Serialize(stream,payments,AtomicJson.Options);
// UTF-8 with a BOM and de-DE formatting let spreadsheets read it: -1250 cents becomes "-12,50",
// and a confidence of 0.934 becomes "93,4 %".
using(var writer=new StreamWriter(Entry("zahlungen.csv"),new System.Text.UTF8Encoding(true))){writer.WriteLine("Zeit;Betrag EUR;Status;Modus;BriraRix-Vorgang;ALDADOR-ID;Details;OCR-Confidence");foreach(var p in payments)writer.WriteLine(string.Join(";", new[]{p.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),(p.AmountCents/100m).ToString("F2",CultureInfo.GetCultureInfo("de-DE")),p.Status,p.Mode,p.OperationId,p.LocalId,p.Message,p.OcrConfidence?.ToString("P1",CultureInfo.GetCultureInfo("de-DE"))??""}.Select(Csv)));}
// InvalidEntries counts only the log lines and OCR JSON files dropped by this export.
using(var stream=Entry("dateRange.json"))JsonSerializer.Serialize(stream,new{range?.FromUtc,range?.ToUtc,Filtered=range is not null,App=appVersion,Exported=DateTimeOffset.UtcNow,Complete=true,InvalidEntries=invalid},AtomicJson.Options);
// The range is half-open, so an item stamped exactly at ToUtc is excluded.
using(var info=new StreamWriter(Entry("Info.txt"))){info.WriteLine(range is null?"Zeitraum: ungefiltertes Standardpaket.":$"Zeitraum UTC: [{range.FromUtc:O}, {range.ToUtc:O}) – Ende exklusiv. Nur vorhandene lokale Daten; gelöschte Aufnahmen werden nicht wiederhergestellt. {invalid} Einträge mit ungültigem/fehlendem Zeitstempel ausgeschlossen.");
info.WriteLine($"ALDADOR-Diagnoseexport: {DateTimeOffset.Now:O}\n{payments.Count} gespeicherte Zahlungen. {snapshot.UnreadableFiles} nicht lesbare Dateien.\nStatus ist der zuletzt gespeicherte ALDADOR-Stand. Keine erneute Zahlung oder Geräteabfrage. Zugangsdaten und Einstellungen werden nicht exportiert. OCR-Bilder (Fehler und letzte erfolgreiche Übernahmen) enthalten nur den konfigurierten Betragsbereich; zugehörige JSON-Dateien enthalten Erkennung und Fehlergrund.");}}
// The temporary file replaces any existing destination. The finally block removes the leftover
// temporary file when a size limit, cancellation or error stops the export.
Compatibility.MoveFile(temporary,destination,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
/// <summary>
/// Prefixing a leading =, +, -, @, tab or line break with an apostrophe keeps spreadsheets from
/// treating a cell as a formula; a plain number such as -12,50 stays a number. The whole field is
/// then quoted with inner quotes doubled, so semicolons and line breaks inside a message stay in one cell.
/// </summary>
private static string Csv(string value){if(value.Length>0&&"=+-@\t\r\n".Contains(value[0])&&!decimal.TryParse(value,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.GetCultureInfo("de-DE"),out _))value="'"+value;return "\""+value.Replace("\"","\"\"")+"\"";}
}
