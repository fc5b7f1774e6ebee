/*
 * Evaluates the logic, text and date/time functions of the expression language. Each handler
 * evaluates only the argument records it needs, by calling each record's Operation on itself, and
 * then converts the results. If, Not, And and Or all judge truth through _toBool. Upper, Lower,
 * Date and Time return null for null or empty input.
 */
namespace DraneRia.Layout
{
  using System;
  using System.Linq;

  using NLog;

  public partial class ExpressionParser
  {
    /// <summary>
    /// Null is false and a bool is itself. Any other value is true unless its text is empty or "0",
    /// so 0 is false but the string "false" is true.
    /// </summary>
    private bool _toBool(dynamic v)
    {
      if (v == null || v is bool)
        return v != null && v;
      var s = (string)v.ToString();
      return !string.IsNullOrEmpty(s) && s != "0";
    }

    /// <summary>
    /// Only the chosen branch is evaluated. With no third argument, a false condition yields null.
    /// </summary>
    private object _If(ExpressionRecord record)
    {
      var c = this._toBool(record.Arguments[0].Operation(record.Arguments[0]));
      if (c)
        return record.Arguments[1].Operation(record.Arguments[1]);
      else if (record.Arguments.Count < 3)
        return null;
      else
        return record.Arguments[2].Operation(record.Arguments[2]);
    }

    private object _Not(ExpressionRecord record)
    {
      return !this._toBool(record.Arguments[0].Operation(record.Arguments[0]));
    }

    private object _And(ExpressionRecord record)
    {
      dynamic c = record.Arguments[0].Operation(record.Arguments[0]);
      if (!this._toBool(c))
        return false;
      c = record.Arguments[1].Operation(record.Arguments[1]);
      // The second operand itself is returned when it is truthy: And(1, "x") gives "x", but And(1,
      // 0) gives false, not 0.
      return this._toBool(c) ? c : false;
    }

    private object _Or(ExpressionRecord record)
    {
      dynamic c = record.Arguments[0].Operation(record.Arguments[0]);
      if (this._toBool(c))
        return c;
      // Or(0, 5) gives 5, while Or(0, "") gives false.
      c = record.Arguments[1].Operation(record.Arguments[1]);
      return this._toBool(c) ? c : false;
    }

    private object _Upper(ExpressionRecord record)
    {
      var r = record.Arguments[0].Operation(record.Arguments[0]);
      var s = r != null ? r.ToString() : string.Empty;
      // Empty text gives null rather than an empty string.
      return string.IsNullOrEmpty(s) ? null : s.ToUpperInvariant();
    }

    private object _Lower(ExpressionRecord record)
    {
      var r = record.Arguments[0].Operation(record.Arguments[0]);
      var s = r != null ? r.ToString() : string.Empty;
      return string.IsNullOrEmpty(s) ? null : s.ToLowerInvariant();
    }

    private object _Join(ExpressionRecord record)
    {
      // The first argument is the separator; the empty values of the others are skipped.
      var r = record.Arguments[0].Operation(record.Arguments[0]);
      var separator = r != null ? r.ToString() : string.Empty;
      var parts = record.Arguments.Skip(1)
        .Select(a => a.Operation(a))
        .Select(v => v != null ? v.ToString() : null)
        .Where(v => !string.IsNullOrEmpty(v));
      // With no remaining non-empty values, the result is an empty string.
      return string.Join(separator, parts);
    }

    private object _Date(ExpressionRecord record)
    {
      // DICOM DA text (yyyyMMdd) or any date the current culture reads; else null.
      var r = record.Arguments[0].Operation(record.Arguments[0]);
      if (r is DateTime)
        return ((DateTime)r).Date;
      var s = r != null ? r.ToString().Trim() : null;
      if (string.IsNullOrEmpty(s))
        return null;
      DateTime date;
      // Eight-digit text is read invariantly before culture parsing. The fallback can keep a time
      // part, because only a DateTime input is cut to its date.
      if (DateTime.TryParseExact(s, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date)
        || DateTime.TryParse(s, out date))
        return date;
      return null;
    }

    private object _Time(ExpressionRecord record)
    {
      // DICOM TM text (HHmm, HHmmss, HHmmss.ffffff) or HH:mm[:ss]; else null.
      var r = record.Arguments[0].Operation(record.Arguments[0]);
      if (r is TimeSpan)
        return r;
      if (r is DateTime)
        return ((DateTime)r).TimeOfDay;
      var s = r != null ? r.ToString().Trim() : null;
      if (string.IsNullOrEmpty(s))
        return null;
      TimeSpan time;
      // For TimeSpan, hh means hours of the day, and FFFFFF allows up to six optional fraction
      // digits, so "0930" gives 9:30 and "093015.5" gives 9:30:15.5.
      var formats = new[] { "hhmm", "hhmmss", "hhmmss\\.FFFFFF", "hh\\:mm", "hh\\:mm\\:ss" };
      if (TimeSpan.TryParseExact(s, formats, System.Globalization.CultureInfo.InvariantCulture, out time))
        return time;
      return null;
    }
  }
}
