/*
 * Saves settings and a payment window region to a versioned JSON backup, and loads such backups
 * back, refusing oversized, malformed or mismatched files with InvalidOperationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ALDADOR.Core;

namespace ALDADOR.Infrastructure;

public static class SettingsTransfer {
    /// <summary>
    /// Validate runs first, so invalid settings throw before any file is written.
    /// </summary>
    public static void Export(string path, AppSettings settings, PixelRegion position) { settings.Validate(); AtomicJson.Save(path, new SettingsBackup("ALDADOR.Settings", 1, settings, position)); }
    public static SettingsBackup Import(string path) {
        // Files over 1,000,000 bytes are refused before their text is read.
        var fi=new FileInfo(path); if(fi.Length>1_000_000) throw new InvalidOperationException("Einstellungsdatei ist zu groß.");
        // Null checks come before Validate so it never sees a missing Connection or Actions list;
        // a missing PaymentPosition is allowed, but a present one needs positive width and height.
        try { var b=JsonSerializer.Deserialize<SettingsBackup>(File.ReadAllText(path)); if(b is null || b.Format!="ALDADOR.Settings" || b.Version!=1 || b.Settings is null || b.Settings.Connection is null || b.Settings.Actions is null || b.Settings.Actions.Any(a=>a is null)) throw new InvalidOperationException("Keine unterstützte ALDADOR-Einstellungsdatei."); b.Settings.Validate(); if(b.PaymentPosition is not null && (b.PaymentPosition.Width<=0||b.PaymentPosition.Height<=0)) throw new InvalidOperationException("Ungültige Fensterposition."); return b;}
        catch(JsonException){ throw new InvalidOperationException("Die Einstellungsdatei ist beschädigt oder ungültig."); }
    }
}
