/*
 * Checks ScreenOcr against a tab-separated manifest of real screenshots, skipping its header row
 * and loading each image from the manifest's folder. Each result is classed as correct, blocked
 * (no amount) or WRONG, and the prepared image plus a TSV row are written to the output folder.
 * The run throws on any wrong amount or regression.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ALDADOR.App.Windows;
namespace ALDADOR.App;
internal static class OcrWebTests {
 internal static void Run(ScreenOcr ocr,string folder,string manifest){
  var report=new List<string>{"file\texpected\tactual\tconfidence\tresult\ttext"};int wrong=0,correct=0,blocked=0,positive=0,regressions=0;
  // Column two holds either an expected cent value or "deny", and deny maps to null, so a null
  // reading of a deny row counts as correct.
  foreach(var raw in File.ReadAllLines(manifest).Skip(1)){var fields=raw.Split('\t');if(fields.Length<2)continue;var name=fields[0];var expected=fields[1]=="deny"?(long?)null:long.Parse(fields[1]);
   var png=File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(manifest)!,name));var reading=ocr.Recognize(png,200000L);
   var result=reading.Cents==expected?"correct":reading.Cents is null?"blocked":"WRONG";if(result=="correct")correct++;else if(result=="blocked")blocked++;else wrong++;
   // Only non-deny matches with confidence of 0.9 or more are counted here, and this count is
   // reported but never enforced.
   if(expected is not null&&reading.Cents==expected&&reading.Confidence>=.9f)positive++;
   // Rows with six or more fields and "required" in column five become regressions when the amount
   // differs or confidence falls below column six, which is parsed with invariant culture.
   if(fields.Length>=6&&fields[4]=="required"&&(reading.Cents!=expected||reading.Confidence<float.Parse(fields[5],CultureInfo.InvariantCulture)))regressions++;
   report.Add($"{name}\t{fields[1]}\t{reading.Cents}\t{reading.Confidence:F3}\t{result}\t{reading.Text.Replace('\n',' ')}");
   using var input=new MemoryStream(png);using var bitmap=new System.Drawing.Bitmap(input);using var prepared=ScreenOcr.Prepare(bitmap);prepared.Save(Path.Combine(folder,name),System.Drawing.Imaging.ImageFormat.Png);
  }
  report.Add($"SUMMARY correct={correct}; blocked={blocked}; wrong={wrong}; positive-confidence90={positive}");File.WriteAllLines(Path.Combine(folder,"ocr-web.tsv"),report);
  if(wrong>0||regressions>0)throw new InvalidOperationException($"Web OCR: {wrong} wrong amounts, {regressions} regressions");
 }
}
