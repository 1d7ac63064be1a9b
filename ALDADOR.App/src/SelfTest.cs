/*
 * Runs a command-line self-test that exercises the app's screen OCR, Windows data protection,
 * licence storage and session restrictions, and returns an exit code. `Run` needs `--data-dir`
 * followed by a directory; every artefact and the report go there. Each check appends a PASS or
 * REVIEW line to a shared list, or throws. The single catch turns the first failure into a FAIL
 * line, so the report always ends where the run stopped. Several optional flags add OCR regression
 * suites and a licence-server fixture check, each reading the argument that follows its flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALDADOR.Core;
using ALDADOR.Infrastructure;
using ALDADOR.App.Windows;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;

namespace ALDADOR.App;

public static class SelfTest
{
    /// <summary>
    /// Returns 2 when the data directory argument is missing, 0 when every check passes and 1 after
    /// the first thrown exception, which stops all later checks.
    /// </summary>
    public static int Run(string[] args)
    {
        var index=Array.IndexOf(args,"--data-dir");
        // Checks `index+1` so that a trailing `--data-dir` with no value is also rejected, rather
        // than reading past the end of `args`.
        if(index<0 || index+1>=args.Length){ return 2; }
        var data=Path.GetFullPath(args[index+1]);
        Directory.CreateDirectory(data);
        // Collects report lines across all checks, so the optional sign and matrix reports also
        // contain every line written before them.
        var lines=new List<string>();
        try
        {
            // Builds a Width×Height buffer of repeating 0–255 values, so it is textured; for
            // example, index 300 holds 44.
            var pixels=Enumerable.Range(0,VisualValidation.Width*VisualValidation.Height).Select(i=>(byte)(i%256)).ToArray();
            // Four cases must hold. Identical textured buffers match, and the inverted copy
            // (255-b) does not. Two all-zero buffers, being uniform, match. A one-byte buffer
            // fails on size alone.
            if(!VisualValidation.Matches(pixels,pixels) ||
                VisualValidation.Matches(pixels,pixels.Select(b=>(byte)(255-b)).ToArray()) ||
                !VisualValidation.Matches(new byte[VisualValidation.Width*VisualValidation.Height],new byte[VisualValidation.Width*VisualValidation.Height]) ||
                VisualValidation.Matches(pixels,new byte[1]))
                throw new InvalidOperationException("Visual validation comparison failed");
            lines.Add("PASS visual validation: textured and uniform references accepted; different and invalid-sized regions rejected");
            // Draws a known amount in black on white at 48 px. The PNG is saved to ocr-input.png
            // so a failing recognition can be inspected by eye.
            using var inputImage=new Bitmap(600,120);
            using (var g=Graphics.FromImage(inputImage))
            {
                g.Clear(Color.White);
                g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using var font=new Font("Segoe UI",48f,FontStyle.Regular,GraphicsUnit.Pixel);
                g.DrawString("12,50 €",font,Brushes.Black,20,25);
            }
            using var inputPng=new MemoryStream();
            inputImage.Save(inputPng,ImageFormat.Png);
            File.WriteAllBytes(Path.Combine(data,"ocr-input.png"),inputPng.ToArray());
            using var ocr=new ScreenOcr();
            // `ToArray` is called again because `Recognize` takes bytes, not the stream. The same
            // bytes were already written to disk.
            var inputReading=ocr.Recognize(inputPng.ToArray(),100_000);
            // Demands exactly 1250 cents and a finite confidence. A NaN or infinite confidence
            // fails even when the amount is right.
            if(inputReading.Cents!=1250 || !Compatibility.IsFinite(inputReading.Confidence)) throw new InvalidOperationException("Native OCR lieferte nicht 1250 Cent: "+inputReading.Text);
            lines.Add($"PASS native OCR: {inputReading.Text}; confidence={inputReading.Confidence:F3}");
            // Each optional suite runs only when its flag is present, and receives the argument
            // that follows the flag.
            var researchIndex=Array.IndexOf(args,"--ocr-research");
            if(researchIndex>=0) OcrResearchTests.Run(ocr,data,args[researchIndex+1]);
            var webIndex=Array.IndexOf(args,"--ocr-web");
            if(webIndex>=0) OcrWebTests.Run(ocr,data,args[webIndex+1]);
            if(args.Contains("--ocr-signs"))
            {
                // `negatives` counts cases where a minus-signed amount got through, either as a
                // direct reading or via stability. `total` counts rendered images.
                var negatives=0;
                var total=0;
                // Covers 6 fonts × 2 minus characters (a Unicode minus and an ASCII hyphen) × 6
                // heights × light/dark themes, giving 144 images.
                foreach(var family in new[]{"Segoe UI","Arial","Calibri","Tahoma","Verdana","Consolas"})
                foreach(var sign in new[]{"−5,00 €","-5,00 €"})
                foreach(var height in new[]{16,24,32,40,48,64})
                foreach(var dark in new[]{false,true})
                {
                    using var image=new Bitmap(600,100);
                    using(var g=Graphics.FromImage(image))
                    {
                        // The dark variant uses a dark background with light-blue ink, so inverted
                        // contrast is covered as well as black on white.
                        g.Clear(dark?Color.FromArgb(33,37,41):Color.White);
                        g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        using var font=new Font(family,height,FontStyle.Regular,GraphicsUnit.Pixel);
                        using var brush=new SolidBrush(dark?Color.FromArgb(75,193,229):Color.Black);
                        g.DrawString(sign,font,brush,20,20);
                    }
                    using var png=new MemoryStream();
                    image.Save(png,ImageFormat.Png);
                    var reading=ocr.Recognize(png.ToArray(),200_000);
                    total++;
                    // A fresh `AmountStability` per image keeps earlier images from influencing
                    // the result. The same reading is fed at 0, 550 and 1100 ms with 0.5 as the
                    // third argument.
                    var stable=new AmountStability();
                    var t=DateTimeOffset.UtcNow;
                    stable.Observe(reading.Cents,reading.Confidence,.5f,t);
                    stable.Observe(reading.Cents,reading.Confidence,.5f,t.AddMilliseconds(550));
                    // Counts a failure if OCR returned any amount, or if the third observation
                    // reports the amount as accepted. The `||` short-circuits, so the third
                    // `Observe` runs only when the reading is null.
                    if(reading.Cents is not null || stable.Observe(reading.Cents,reading.Confidence,.5f,t.AddMilliseconds(1100))){ negatives++; lines.Add($"FAIL negative {family}/{height}/{dark}: {reading}"); }
                }
                lines.Add($"Sign regression: {total-negatives}/{total} rejected, including minimum confidence 50%");
                // The report file is written before the throw, so the FAIL lines survive even when
                // the suite fails.
                File.WriteAllLines(Path.Combine(data,"ocr-signs.txt"),lines);
                if(negatives>0) throw new InvalidOperationException("Negative OCR values accepted");
            }
            if(args.Contains("--ocr-matrix"))
            {
                // `wrong` counts non-null readings that differ from the expected amount. `correct`
                // counts exact matches. `highConfidence` counts matches at confidence 0.9 or
                // above.
                int wrong=0,count=0,highConfidence=0,correct=0;
                // Covers 6 fonts × 7 texts × 4 ink/background pairs, giving 168 images at 40 px.
                foreach(var family in new[]{"Segoe UI","Arial","Calibri","Tahoma","Verdana","Consolas"})
                foreach(var text in new[]{"5€","5 €","5","5,00","5 ,00","12,50 €","1.234,56 €"})
                foreach(var colors in new[]{
                    (Ink:Color.Black,Back:Color.White),(Ink:Color.FromArgb(210,30,60),Back:Color.White),
                    (Ink:Color.FromArgb(75,193,229),Back:Color.FromArgb(33,37,41)),(Ink:Color.Gold,Back:Color.FromArgb(20,30,45))})
                {
                    using var image=new Bitmap(600,100);
                    using(var g=Graphics.FromImage(image))
                    {
                        g.Clear(colors.Back);
                        g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        using var font=new Font(family,40,FontStyle.Regular,GraphicsUnit.Pixel);
                        using var brush=new SolidBrush(colors.Ink);
                        g.DrawString(text,font,brush,20,20);
                    }
                    using var png=new MemoryStream();
                    image.Save(png,ImageFormat.Png);
                    var reading=ocr.Recognize(png.ToArray(),200_000);
                    // The expected amount comes from parsing the rendered text with the same
                    // validator and limit. OCR is therefore compared against the parser's own
                    // interpretation of each string.
                    AmountValidator.TryParse(text,200_000,out var expected);
                    count++;
                    if(reading.Cents==expected)
                    {
                        correct++;
                        if(reading.Confidence>=.9f)
                            highConfidence++;
                    }
                    // A null reading is not counted as wrong, only as not correct. Declining to
                    // read is tolerated, but a different amount is not.
                    if(reading.Cents is not null && reading.Cents!=expected) wrong++;
                    // Any mismatch or low-confidence reading keeps its image as
                    // `matrix-{count}.png` with a REVIEW line. `count` has already been
                    // incremented, so the numbering starts at 1.
                    if(reading.Cents!=expected || reading.Confidence<.9f)
                    {
                        File.WriteAllBytes(Path.Combine(data,$"matrix-{count}.png"),png.ToArray());
                        lines.Add($"REVIEW matrix {count} {family} {text}: {reading.Text}; cents={reading.Cents}; confidence={reading.Confidence:F3}");
                    }
                }
                // These strings must all yield no amount. They cover a negative, a zero, two
                // amounts, a labelled amount and a split number, all rendered black on white.
                foreach(var invalid in new[]{"-5,00 €","0,00 €","5,00 8,00","Gesamt: 5,00","5 5"})
                {
                    using var image=new Bitmap(600,100);
                    using(var g=Graphics.FromImage(image))
                    {
                        g.Clear(Color.White);
                        using var font=new Font("Segoe UI",40,GraphicsUnit.Pixel);
                        g.DrawString(invalid,font,Brushes.Black,20,20);
                    }
                    using var png=new MemoryStream();
                    image.Save(png,ImageFormat.Png);
                    var reading=ocr.Recognize(png.ToArray(),200_000);
                    if(reading.Cents is not null){ wrong++; lines.Add($"FAIL invalid image {invalid}: {reading.Text}; cents={reading.Cents}"); }
                }
                lines.Add($"OCR matrix: {correct}/{count} correct, {highConfidence}/{count} confidence >= 90%, {wrong} wrong amounts; uncertain readings remain blocked");
                File.WriteAllLines(Path.Combine(data,"ocr-matrix.txt"),lines);
                // Requires no wrong amounts at all, at least 164 of the 168 images correct and at
                // least 128 at confidence 0.9 or above.
                if(wrong>0 || correct<164 || highConfidence<128) throw new InvalidOperationException($"OCR regression: wrong={wrong}, recognized={correct}, above threshold={highConfidence}");
            }
            var fixtures=Array.IndexOf(args,"--ocr-fixtures");
            if(fixtures>=0)
            {
                // Reads screenshot fixtures from the directory given after `--ocr-fixtures`. Each
                // must give the exact cents with confidence of at least 0.9.
                var user=ocr.Recognize(File.ReadAllBytes(Path.Combine(args[fixtures+1],"kasa-5-00.png")),100_000);
                if(user.Cents is not 500 || user.Confidence<.9f) throw new InvalidOperationException($"Screenshot regression: {user.Text}, {user.Confidence}");
                lines.Add($"PASS user screenshot 5,00: {user.Text}, confidence={user.Confidence:F3}");
                foreach(var euros in new[]{10,15,20})
                {
                    var sample=ocr.Recognize(File.ReadAllBytes(Path.Combine(args[fixtures+1],$"kasa-{euros}-00.png")),100_000);
                    if(sample.Cents!=euros*100 || sample.Confidence<.9f) throw new InvalidOperationException($"Screenshot {euros}: {sample.Text}, confidence={sample.Confidence}");
                    lines.Add($"PASS real POS screenshot {euros}: {sample.Text}, confidence={sample.Confidence:F3}");
                }
                // Renders each amount with `AmountValidator.Format` in bold monospace, light blue
                // on dark, at 392×67. Pairs such as 508/588 and 1080/1008 check that similar
                // digits are not confused.
                foreach(var cents in new long[]{508,588,800,888,500,1000,1080,1008,10_000})
                {
                    using var image=new Bitmap(392,67);
                    using(var g=Graphics.FromImage(image))
                    {
                        g.Clear(Color.FromArgb(33,37,41));
                        using var font=new Font("Consolas",44,FontStyle.Bold,GraphicsUnit.Pixel);
                        using var brush=new SolidBrush(Color.FromArgb(75,193,229));
                        g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        g.DrawString(AmountValidator.Format(cents),font,brush,80,5);
                    }
                    using var stream=new MemoryStream();
                    image.Save(stream,ImageFormat.Png);
                    var reading=ocr.Recognize(stream.ToArray(),100_000);
                    if(reading.Cents!=cents || reading.Confidence<.9f) throw new InvalidOperationException($"Wrong amount for {cents}: {reading.Text}");
                    lines.Add($"PASS {cents}: {reading.Text}; cents={reading.Cents}; confidence={reading.Confidence:F3}");
                }
            }
            // Protects a fixed test buffer for the current user and unprotects it again. The round
            // trip must return the same bytes, and the protected form must differ from the
            // plaintext.
            var plain="ALDADOR-TEST-ONLY"u8.ToArray();
            var protectedBytes=ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser);
            var roundTrip=ProtectedData.Unprotect(protectedBytes,null,DataProtectionScope.CurrentUser);
            if(!plain.SequenceEqual(roundTrip) || plain.SequenceEqual(protectedBytes))
                throw new InvalidOperationException("DPAPI roundtrip failed");
            // Overwrites both plaintext buffers once the comparison is done.
            Compatibility.ZeroMemory(plain);
            Compatibility.ZeroMemory(roundTrip);
            lines.Add("PASS Windows DPAPI CurrentUser roundtrip");
            var deleteTest=Path.Combine(data,"license-delete-test");
            Directory.CreateDirectory(deleteTest);
            // Storage in its own subdirectory. The installation ID is captured before saving so it
            // can be checked after the deletion.
            var deleteStorage=new LicenseStorage(deleteTest);
            var deleteId=deleteStorage.InstallationId();
            deleteStorage.Save(new LicenseCache("test-key","test-serial","test-nonce","test-token",1));
            // Holding `license.dat` open with `FileShare.None` makes `Delete` hit a locked file.
            // It must throw `IOException`, and a later `Load` must throw `InvalidDataException`
            // rather than return a half-deleted licence.
            using(File.Open(Path.Combine(deleteTest,"license.dat"),FileMode.Open,FileAccess.Read,FileShare.None))
            {
                try
                {
                    deleteStorage.Delete();
                    throw new InvalidOperationException("Locked license deletion succeeded unexpectedly");
                }
                catch(IOException) {}
                try
                {
                    deleteStorage.Load();
                    throw new InvalidOperationException("Interrupted deletion loaded a license");
                }
                catch(InvalidDataException) {}
            }
            // Once the lock is released, deletion must succeed. `Load` must return null, the
            // installation ID must be unchanged, and no `license-write.pending` file may remain.
            deleteStorage.Delete();
            if(deleteStorage.Load() is not null || deleteStorage.InstallationId()!=deleteId || File.Exists(Path.Combine(deleteTest,"license-write.pending")))
                throw new InvalidOperationException("License deletion or identity preservation failed");
            lines.Add("PASS license deletion, interrupted-delete protection and unchanged installation ID");
            var modeTest=Path.Combine(data,"license-mode-test");
            // These settings name a real, non-demo connection with POS actions enabled. The mode
            // and recovery tests both check them against the restrictions an unlicensed session
            // applies.
            var configured=new AppSettings
            {
                Connection=new ConnectionSettings("test.invalid",443,"user","T",false),
                ActionsEnabled=true,
                Actions=new[]{new PosAction(ActionKind.Click,0,0,0)}
            };
            new WindowsSettings(modeTest).Save(configured,"");
            using(var restricted=new AppSession(modeTest))
            {
                // Without a licence, the effective `Settings` must be demo with actions off.
                // `ConfiguredSettings` must still hold the real connection and actions, and
                // `RealLicensed` must be false.
                if(!restricted.Settings.Connection.Demo || restricted.Settings.ActionsEnabled ||
                    restricted.ConfiguredSettings.Connection.Demo || !restricted.ConfiguredSettings.ActionsEnabled ||
                    restricted.RealLicensed)
                    throw new InvalidOperationException("Unlicensed mode bypass or lost configuration");
                // Saves from the configured settings with a changed region, then reloads the
                // store. The saved values must keep the non-demo connection and enabled actions,
                // not the restricted effective ones.
                restricted.Save(restricted.ConfiguredSettings with{BriraRixButtonRegion=new PixelRegion(1,2,120,50)},"");
                if(restricted.Store.Load().Connection.Demo || !restricted.Store.Load().ActionsEnabled)
                    throw new InvalidOperationException("License restriction overwrote user preferences");
                var installationId=restricted.License.InstallationId;
                // Deleting the licence inside a session must keep the installation ID, stay
                // unlicensed and demo, and leave the stored configuration untouched.
                restricted.DeleteLicense();
                if(restricted.License.InstallationId!=installationId || restricted.RealLicensed || !restricted.Settings.Connection.Demo ||
                    restricted.Store.Load().Connection.Demo || !restricted.Store.Load().ActionsEnabled)
                    throw new InvalidOperationException("License deletion changed identity or configured settings");
            }
            var recoveryTest=Path.Combine(data,"license-recovery-test");
            new WindowsSettings(recoveryTest).Save(configured,"");
            // A payment accepting cash on the real connection is journaled. After the licence is
            // deleted, the session must stay on the configured connection and device, not
            // DemoBriraRix.
            new FileJournal(Path.Combine(recoveryTest,"journal")).Save(new PaymentRecord{
                AmountCents=500,OperationId="42",Connection=configured.Connection,State=PaymentState.AcceptingCash});
            using(var recovery=new AppSession(recoveryTest))
            {
                recovery.DeleteLicense();
                if(!recovery.Payments.HasPending || recovery.Settings.Connection.Demo ||
                    recovery.Device is DemoBriraRix || recovery.RealLicensed)
                    throw new InvalidOperationException("License change replaced a pending real payment");
            }
            lines.Add("PASS unlicensed demo, disabled POS actions, preserved user settings and original-device recovery without new device commands");
            var fixture=Array.IndexOf(args,"--license-fixture");
            // Loads a recorded licence request and server response from the directory after
            // `--license-fixture`, then verifies the token with the production verifier.
            if(fixture>=0)
            {
                var directory=args[fixture+1];
                var request=JsonSerializer.Deserialize<LicenseRequest>(File.ReadAllText(Path.Combine(directory,"license-request.json")));
                using var json=JsonDocument.Parse(File.ReadAllText(Path.Combine(directory,"license-response.json")));
                var storage=new LicenseStorage(data);
                // Two calls must return the same ID, so reading the ID does not regenerate it.
                if(storage.InstallationId()!=storage.InstallationId()) throw new InvalidOperationException("Installation ID changed");
                // storage.Save is the persist callback. A rejected token must leave storage
                // empty, so Load must return null.
                var state=new LicenseState(request!.installationId,LicenseVerifier.Production(),storage.Save);
                // `Accept` must return false with reason `unknown_license`, and the requested
                // serial must not be allowed.
                if(state.Accept(json.RootElement.GetProperty("token").GetString(),request) ||
                    state.RejectionReason!="unknown_license" || state.Allows(request.brirarixSerial) ||
                    storage.Load() is not null)
                    throw new InvalidOperationException("Rejected activation was stored");
                lines.Add("PASS live server signature, request binding and rejected activation not stored");
            }
            // On success the full list goes to `self-test.txt`; the catch below writes the same
            // file with a trailing FAIL line.
            File.WriteAllLines(Path.Combine(data,"self-test.txt"),lines);
            return 0;
        }
        catch(Exception ex)
        {
            // Records only the exception type and message, so the report stays one line per
            // result.
            lines.Add("FAIL "+ex.GetType().Name+": "+ex.Message);
            File.WriteAllLines(Path.Combine(data,"self-test.txt"),lines);
            return 1;
        }
    }
}
