/*
 * Keeps a keyboard and control-device binding for every ShortCutOperation value in one dictionary,
 * and stores them as an indented JSON array in the user's config folder. The constructor first
 * adds an unbound entry for each enum value and then loads. Load reads the file, or falls back to
 * the built-in defaults and writes them out. Both paths go through FillShortcuts, which clears
 * every entry before applying the new set. The static helpers turn keys and device events into
 * display text, and the Find methods map an incoming key chord or device event back to its
 * binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;

using Newtonsoft.Json;

using PIA.SpMikeCtrl;

namespace DraneRia.Layout
{
  public class ShortCutConfig
  {
    public ShortCutConfig()
    {
      // The dictionary must hold an entry for each operation before Load runs, because
      // FillShortcuts clears entries by walking it; operations the loaded data never names keep
      // these unbound items.
      this.Operations = new Dictionary<ShortCutOperation, ShortCutItem>();
      // Enum.GetValues returns boxed values, hence the object loop variable and the casts.
      foreach(object value in Enum.GetValues(typeof(ShortCutOperation)))
        this.Operations.Add((ShortCutOperation)value, new ShortCutItem((ShortCutOperation)value, Key.None, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone));
      this.Load();
    }

    /// <summary>
    /// After FillShortcuts each value is stored under its own Operation. The setter is private, so
    /// bindings change by editing the items or through ResetToDefaults and Load.
    /// </summary>
    public Dictionary<ShortCutOperation, ShortCutItem> Operations { get; private set; }

    /// <summary>
    /// Drops the first seven characters of the enum name, the length of the "spmcdev" prefix, so
    /// spmcdevF2 gives "F2"; spmcdevNone gives an empty string rather than "None".
    /// </summary>
    static public string GetSMEventStr(spmControlDeviceEvent smEvent)
    {
      if(smEvent != spmControlDeviceEvent.spmcdevNone)
        return smEvent.ToString("G").Substring(7);
      else
        return string.Empty;
    }
    /// <summary>
    /// Builds display text such as "Control+O" or "Shift+1"; digit keys print as the digit, and
    /// OemPeriod and OemComma print as "&gt;" and "&lt;".
    /// </summary>
    static public string GetShortCutStr(Key key, ModifierKeys modifiers)
    {
      // ModifierKeys is a flags enum, so several modifiers print in comma-separated form: Control
      // | Shift with Key.O gives "Control, Shift+O".
      string result = modifiers != ModifierKeys.None ? modifiers.ToString() : string.Empty;
      // With Key.None only the modifier text is returned, such as "Control", or an empty string
      // when there are no modifiers either.
      if(key != Key.None)
      {
        if(result != string.Empty)
          result += "+";

        string skey;
        // D0 to D9 are contiguous in the Key enum, so subtracting D0 gives the digit: D7 yields
        // "7".
        if(key >= Key.D0 && key <= Key.D9)
          skey = ((int)key - (int)Key.D0).ToString();
        else if(key == Key.OemPeriod)
          skey = ">";
        else if(key == Key.OemComma)
          skey = "<";

        else
        {
          // When the key is itself a Shift, Ctrl or Alt key, the modifier prefix is dropped, so
          // holding Shift alone shows "LeftShift" rather than "Shift+LeftShift".
          if(key >= Key.LeftShift && key <= Key.RightAlt)
            result = string.Empty;
          skey = key.ToString();
        }
        result += skey;
      }
      return result;
    }
    public string GetShortCut(ShortCutOperation operation)
    {
      // An operation missing from the dictionary gives an empty string, and an unbound one
      // (Key.None, no modifiers) also formats as empty.
      ShortCutItem item = this.Operations.ContainsKey(operation) ? this.Operations[operation] : null;
      return item != null ? ShortCutConfig.GetShortCutStr(item.Key, item.Modifiers) : string.Empty;
    }
    /// <summary>
    /// Built-in bindings, used on first run, when the file can't be read, and by ResetToDefaults.
    /// Several keys are shared and told apart only by modifiers, such as O versus Control+O and
    /// NumPad digits with and without Control. Operations not listed here, such as SyncView and
    /// SyncStackList, stay unbound. Only the F1 to F4 entries and plain F11 also carry a device
    /// event.
    /// </summary>
    private ShortCutItem[] GetDefaults()
    {
      return new ShortCutItem[]
      {
        new ShortCutItem(ShortCutOperation.Invert, Key.I, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Pan, Key.P, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Ruler, Key.M, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.WindowLevel, Key.W, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.BrightnessContrast, Key.B, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Zoom, Key.Z, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ReferenceLines, Key.R, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.FirstInSeries, Key.Home, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.LastInSeries, Key.End, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.RotateLeft, Key.OemComma, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.RotateRight, Key.OemPeriod, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ResetAll, Key.Escape, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Overlays, Key.O, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Annotations, Key.O, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.DeleteLastDraw, Key.Delete, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.DeleteAllMeasurements, Key.Delete, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen1X1, Key.D1, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries1X1, Key.D1, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen1X2, Key.D2, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries1X2, Key.D2, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen1X3, Key.D3, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries1X3, Key.D3, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen2X2, Key.D4, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries2X2, Key.D4, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen2X3, Key.D5, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries2X3, Key.D5, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen3X2, Key.D6, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries3X2, Key.D6, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen3X3, Key.D7, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries3X3, Key.D7, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen2X4, Key.D8, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries2X4, Key.D8, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen4X2, Key.D9, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries4X2, Key.D9, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitScreen4X4, Key.D0, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SplitSeries4X4, Key.D0, ModifierKeys.Shift, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ProtocolPrev, Key.Left, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ProtocolPrevHistory, Key.Up, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ProtocolNext, Key.Right, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ProtocolNextHistory, Key.Down, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol0, Key.NumPad0, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol1, Key.NumPad1, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol2, Key.NumPad2, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol3, Key.NumPad3, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol4, Key.NumPad4, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol5, Key.NumPad5, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol6, Key.NumPad6, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol7, Key.NumPad7, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol8, Key.NumPad8, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.Protocol9, Key.NumPad9, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets0, Key.NumPad0, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets1, Key.NumPad1, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets2, Key.NumPad2, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets3, Key.NumPad3, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets4, Key.NumPad4, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets5, Key.NumPad5, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets6, Key.NumPad6, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets7, Key.NumPad7, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets8, Key.NumPad8, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.ImagePresets9, Key.NumPad9, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.SubmitForTranscription, Key.F1, ModifierKeys.None, spmControlDeviceEvent.spmcdevF1),
        new ShortCutItem(ShortCutOperation.SubmitSignReport, Key.F2, ModifierKeys.None, spmControlDeviceEvent.spmcdevF2),
        new ShortCutItem(ShortCutOperation.TechnologistQAReview, Key.F3, ModifierKeys.None, spmControlDeviceEvent.spmcdevF3),
        new ShortCutItem(ShortCutOperation.SkipToNext, Key.F4, ModifierKeys.None, spmControlDeviceEvent.spmcdevF4),
        new ShortCutItem(ShortCutOperation.NewReport, Key.F11, ModifierKeys.None, spmControlDeviceEvent.spmcdevF11),
        new ShortCutItem(ShortCutOperation.EditReport, Key.F11, ModifierKeys.Control, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.OpenWorklist, Key.F12, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.MPRCoronal, Key.C, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.MPRSagittal, Key.S, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.MPRAxial, Key.A, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),
        new ShortCutItem(ShortCutOperation.NextEncounterAfterSubmission, Key.F9, ModifierKeys.None, spmControlDeviceEvent.spmcdevNone),

      };
    }

    private const string ConfigFileName = "Hotkeys.cfg";
    private string GetFileName()
    {
      // Save and Load share this path, under the folder given by
      // WorkareaConfigManager.UserConfigPath.
      return Path.Combine(WorkareaConfigManager.UserConfigPath(true), ConfigFileName);
    }
    public bool Save()
    {
      try
      {
        // Only the values are written, as an array of items; on load each item's own Operation
        // says which dictionary entry it fills.
        File.WriteAllText(GetFileName(), JsonConvert.SerializeObject(this.Operations.Select(t => t.Value).ToArray(), Formatting.Indented));
        return true;
      }
      catch(Exception x)
      {
        // An I/O or serialization failure is logged and reported by returning false, and the
        // in-memory bindings stay as they were.
        AppManager.LogError("Shortcusts saving", x);
        return false;
      }
    }
    /// <summary>
    /// Replaces the whole binding set. Existing items are cleared in place first, so any operation
    /// absent from data ends up unbound, and item objects already held elsewhere see the cleared
    /// values.
    /// </summary>
    private void FillShortcuts(ShortCutItem[] data)
    {
      foreach(KeyValuePair<ShortCutOperation, ShortCutItem> p in this.Operations)
      {
        p.Value.Key = Key.None;
        p.Value.Modifiers = ModifierKeys.None;
        p.Value.SMEvent = spmControlDeviceEvent.spmcdevNone;
      }

      // Entries are replaced by the incoming objects rather than copied into. If data names an
      // operation twice, the last item wins; the indexer adds an entry for an operation not
      // already present.
      foreach(ShortCutItem item in data)
        this.Operations[item.Operation] = item;
    }
    public void ResetToDefaults()
    {
      this.FillShortcuts(this.GetDefaults());
    }
    public void Load()
    {
      string filename = this.GetFileName();
      ShortCutItem[] data = null;
      // A missing file skips reading and goes straight to the defaults.
      if(File.Exists(filename))
      {
        try
        {
          // A malformed file throws and is logged, leaving data null, and a file holding the JSON
          // literal null also gives null. An empty array is not null, so it clears every binding
          // instead of restoring the defaults.
          data = JsonConvert.DeserializeObject<ShortCutItem[]>(File.ReadAllText(filename));
        }
        catch(Exception x)
        {
          AppManager.LogError("Shortcusts loading", x);
        }
      }
      // The defaults are applied and written straight back so the next run finds a readable file;
      // if that save fails, it is only logged.
      if(data == null)
      {
        data = this.GetDefaults();

        this.FillShortcuts(data);

        this.Save();
      }
      else
        this.FillShortcuts(data);

    }

    /// <summary>
    /// Searches AppManager.Instance.ShortCutConfig rather than this instance's Operations. It
    /// returns the first entry, in dictionary enumeration order, whose key and modifiers both match
    /// exactly, so Control+O never matches the plain O binding. Called with Key.None and no
    /// modifiers, it returns the first unbound entry.
    /// </summary>
    public ShortCutItem FindShortcut(Key key, ModifierKeys modifiers)
    {
      foreach(var item in AppManager.Instance.ShortCutConfig.Operations)
      {
        if(item.Value.Key == key && item.Value.Modifiers == modifiers)
          return item.Value;
      }
      return null;
    }

    /// <summary>
    /// Same lookup for device events. Passing spmcdevNone matches the first entry with no device
    /// event, which most entries are.
    /// </summary>
    public ShortCutItem FindSMEvent(spmControlDeviceEvent smEvent)
    {
      foreach(var item in AppManager.Instance.ShortCutConfig.Operations)
      {
        if(item.Value.SMEvent == smEvent)
          return item.Value;
      }
      return null;
    }
  }
}
