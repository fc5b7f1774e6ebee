/*
 * Formats a value item can use: plain string, date, time, or date and time.
 */
using System;

namespace DraneRia.Layout.Elements
{
    public enum ValueItemFormat
    {
        String,
        Date,
        Time,
        DateTime
    }
}
