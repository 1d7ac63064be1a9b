/*
 * Runs a synthetic OCR benchmark by rendering price labels into bitmaps and passing each PNG to
 * ScreenOcr.Recognize with 200000L. Each case's image, its prepared image and a TSV report row are
 * written to the output folder. Positive cases take their expected amount from
 * AmountValidator.TryParse on the label, while negative cases and the crossed-digits image expect
 * no amount. Fixture PNGs whose names start with a cent value are checked as well, and the run
 * throws unless the totals meet fixed thresholds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using ALDADOR.App.Windows;
using ALDADOR.Core;
namespace ALDADOR.App;
internal static class OcrResearchTests {
 internal static void Run(ScreenOcr ocr,string folder,string fixtures){
  var report=new List<string>{"case\texpected\tactual\tconfidence\ttext"};int wrong=0,correct=0,total=0;
  // Check saves the Prepare output for inspection, then recognizes the original bytes. A case
  // counts as correct when Cents equals expected, including both being null, and as wrong only
  // when a non-null amount differs, so a null reading of a positive case counts as neither.
  void Check(string name,byte[] png,long? expected){using(var input=new MemoryStream(png))using(var bitmap=new Bitmap(input))using(var prepared=ScreenOcr.Prepare(bitmap))prepared.Save(Path.Combine(folder,name+"-prepared.png"),System.Drawing.Imaging.ImageFormat.Png);var reading=ocr.Recognize(png,200000L);total++;if(reading.Cents==expected)correct++;if(reading.Cents is not null&&reading.Cents!=expected)wrong++;report.Add($"{name}\t{expected}\t{reading.Cents}\t{reading.Confidence:F3}\t{reading.Text.Replace('\n',' ')}");File.WriteAllBytes(Path.Combine(folder,name+".png"),png);}
  // 3 fonts × 7 labels × 5 styles gives 105 positive cases. The name swaps €, comma and space, so
  // "12,50 €" in Arial on blue becomes "Arial-12_50-E-blue".
  foreach(var family in new[]{"Segoe UI","Arial","Tahoma"})foreach(var label in new[]{"12,50 €","12,50 EUR","12,50 Euro","EUR 12,50","11,11 EUR","111,11 €","1,50 EUR"})foreach(var style in new[]{"blue","yellow","gradient","frame","rule"}){using var bitmap=Render(label,family,style);using var png=new MemoryStream();bitmap.Save(png,System.Drawing.Imaging.ImageFormat.Png);AmountValidator.TryParse(label,200000L,out var expected);Check(family+"-"+label.Replace('€','E').Replace(',','_').Replace(' ','-')+"-"+style,png.ToArray(),expected);} 
  // 19 labels × 4 styles add 76 cases that must yield no amount, and the running total in each
  // name keeps the names unique.
  foreach(var label in new[]{"-12,50 Euro","−12,50 EUR","12,50 8,00","12,50 USD","0,00 EUR","12,50-","5 5","(12,50)","12,5 EUR","EUR -12,50","Euro −12,50","12,50 EUR 8,00","€12,50EUR","1 1","1 11","11 1","1 1,00","55 55","1 1 1"})foreach(var style in new[]{"blue","gradient","frame","rule"}){using var bitmap=Render(label,"Segoe UI",style);using var png=new MemoryStream();bitmap.Save(png,System.Drawing.Imaging.ImageFormat.Png);Check($"negative-{total}-{style}",png.ToArray(),null);} 
  // A white line through the digit band of an otherwise valid label must also make recognition
  // refuse an amount.
  using(var bitmap=Render("12,50 EUR","Segoe UI","blue")){using(var graphics=Graphics.FromImage(bitmap))graphics.DrawLine(Pens.White,18,43,280,43);using var png=new MemoryStream();bitmap.Save(png,System.Drawing.Imaging.ImageFormat.Png);Check("crossed-digits",png.ToArray(),null);}
  // A fixture named 1250_x.png expects 1250, and files whose prefix is not a long are skipped and
  // never counted.
  if(Directory.Exists(fixtures))foreach(var file in Directory.GetFiles(fixtures,"*.png")){var name=Path.GetFileNameWithoutExtension(file);if(long.TryParse(name.Split('_')[0],out var expected))Check("web-"+name,File.ReadAllBytes(file),expected);} 
  // 105 + 76 + 1 = 182 synthetic cases, so total reaches 185 only when exactly three fixtures are
  // checked; the report is written before the check can throw.
  report.Add($"SUMMARY correct={correct}/{total}; wrong={wrong}");File.WriteAllLines(Path.Combine(folder,"ocr-research.tsv"),report);if(wrong>0||correct<180||total!=185)throw new InvalidOperationException($"OCR research: {correct}/{total} correct, {wrong} wrong accepted amounts");
 }
 /// <summary>
 /// Draws the label at (18,22) in 32-pixel text on a 420×90 canvas. Yellow gets black text, and
 /// every other style gets white text on blue, with the gradient, frame or rule painted before the
 /// text.
 /// </summary>
 private static Bitmap Render(string label,string family,string style){var bitmap=new Bitmap(420,90);using var graphics=Graphics.FromImage(bitmap);
  var background=style=="yellow"?Color.FromArgb(255,225,75):Color.FromArgb(25,80,145);graphics.Clear(background);
  if(style=="gradient")using(var gradientBrush=new LinearGradientBrush(new Rectangle(0,0,420,90),Color.FromArgb(100,110,125),Color.FromArgb(25,30,40),90))graphics.FillRectangle(gradientBrush,0,0,420,90);
  if(style=="frame")graphics.DrawRectangle(Pens.Black,0,0,419,89);
  if(style=="rule")graphics.DrawLine(Pens.White,0,76,419,76);
  graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;using var font=new Font(family,32,FontStyle.Regular,GraphicsUnit.Pixel);using var brush=new SolidBrush(style=="yellow"?Color.Black:Color.White);graphics.DrawString(label,font,brush,18,22);return bitmap;
 }
}
