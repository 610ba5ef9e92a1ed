// Stand-in for CronExpressionDescriptor: ExpressionDescriptor.GetDescription turns a cron expression
// (5 fields, or 6 with seconds first; lists, ranges, steps, names, ?, L, W and #, and the @ macros)
// into an English sentence such as "At 08:00, only on Monday". Invalid text throws FormatException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CronExpressionDescriptor
{
    public static class ExpressionDescriptor
    {
        private static readonly string[] MonthNames = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12).ToArray();
        private static readonly string[] DayNames = CultureInfo.InvariantCulture.DateTimeFormat.DayNames;
        private static readonly string[] Ordinals = { "first", "second", "third", "fourth", "fifth" };

        private static readonly Dictionary<string, string> Macros = new(StringComparer.OrdinalIgnoreCase)
        {
            ["@every_second"] = "* * * * * *", ["@every_minute"] = "* * * * *", ["@hourly"] = "0 * * * *",
            ["@daily"] = "0 0 * * *", ["@midnight"] = "0 0 * * *", ["@weekly"] = "0 0 * * 0",
            ["@monthly"] = "0 0 1 * *", ["@yearly"] = "0 0 1 1 *", ["@annually"] = "0 0 1 1 *",
        };

        /// <summary>
        /// This stub has only this one-argument form. CronExpressionDescriptor also has an overload
        /// that takes Options, such as the locale, 24-hour time, the day-of-week start index and
        /// verbosity; this stub always writes English.
        /// </summary>
        public static string GetDescription(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression)) throw new FormatException("The cron expression is empty.");
            expression = expression.Trim();
            if (Macros.TryGetValue(expression, out var expanded)) expression = expanded;
            var fields = expression.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 5) fields = new[] { "0" }.Concat(fields).ToArray();
            // This stub accepts only 5 or 6 fields and throws for a seventh, year field, which
            // CronExpressionDescriptor accepts and puts into the description.
            if (fields.Length != 6) throw new FormatException($"'{expression}' does not have 5 or 6 fields.");

            var seconds = new Field(fields[0], 0, 59, null);
            var minutes = new Field(fields[1], 0, 59, null);
            var hours = new Field(fields[2], 0, 23, null);
            var month = new Field(fields[4], 1, 12, MonthNames);

            var text = TimeOfDay(seconds, minutes, hours);
            var dayOfMonth = DayOfMonth(fields[3]);
            var dayOfWeek = DayOfWeek(fields[5]);
            if (dayOfMonth != null) text += ", " + dayOfMonth;
            if (dayOfWeek != null) text += (dayOfMonth != null ? " and " : ", ") + dayOfWeek;
            if (!month.IsAny) text += ", " + month.Describe("month", v => MonthNames[v - 1], "only in ");
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static string TimeOfDay(Field seconds, Field minutes, Field hours)
        {
            // Fixed minutes and hours (and second) make a list of clock times.
            if (seconds.Values != null && seconds.Values.Count == 1 && minutes.Values != null && hours.Values != null)
            {
                var withSeconds = seconds.Values[0] != 0;
                var times = hours.Values.SelectMany(h => minutes.Values.Select(m => Clock(h, m) + (withSeconds ? $":{seconds.Values[0]:00}" : "")));
                return "at " + JoinAnd(times.ToList());
            }
            var parts = new List<string>();
            if (!(seconds.Values != null && seconds.Values.Count == 1 && seconds.Values[0] == 0))
            {
                parts.Add(seconds.IsAny ? "every second" : seconds.Describe("second", v => v.ToString(), "at second ", " past the minute"));
            }
            if (minutes.IsAny)
            {
                if (!seconds.IsAny) parts.Add("every minute");
            }
            else
            {
                parts.Add(minutes.Describe("minute", v => v.ToString(), "at minute ", " past the hour"));
            }
            if (!hours.IsAny)
            {
                parts.Add(hours.Describe("hour", h => Clock(h, 0), "between ", "", (a, b) => $"{Clock(a, 0)} and {Clock(b, 59)}"));
            }
            return string.Join(", ", parts);
        }

        private static string DayOfMonth(string field)
        {
            var f = field.ToUpperInvariant();
            if (f == "*" || f == "?") return null;
            if (f == "L") return "on the last day of the month";
            if (f == "LW") return "on the last weekday of the month";
            if (f.StartsWith("L-"))
            {
                var offset = Field.ParseNumber(f.Substring(2), 1, 30, null);
                return $"{offset} day{(offset == 1 ? "" : "s")} before the last day of the month";
            }
            if (f.EndsWith("W"))
            {
                return $"on the weekday nearest day {Field.ParseNumber(f.TrimEnd('W'), 1, 31, null)} of the month";
            }
            return new Field(f, 1, 31, null).Describe("day", v => v.ToString(), "on day ", " of the month");
        }

        private static string DayOfWeek(string field)
        {
            var f = field.ToUpperInvariant().Replace('7', '0');
            if (f == "*" || f == "?") return null;
            if (f.EndsWith("L") && f.Length > 1)
            {
                return $"on the last {DayNames[Field.ParseNumber(f.TrimEnd('L'), 0, 6, DayNames)]} of the month";
            }
            var hash = f.IndexOf('#');
            if (hash > 0)
            {
                var day = Field.ParseNumber(f.Substring(0, hash), 0, 6, DayNames);
                var nth = Field.ParseNumber(f.Substring(hash + 1), 1, 5, null);
                return $"on the {Ordinals[nth - 1]} {DayNames[day]} of the month";
            }
            return new Field(f, 0, 6, DayNames).Describe("day of the week", v => DayNames[v], "only on ");
        }

        private static string Clock(int hour, int minute) => $"{hour:00}:{minute:00}";

        private static string JoinAnd(IList<string> items) =>
            items.Count == 1 ? items[0] : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];

        /// <summary>One numeric field: a comma list of values, ranges and steps.</summary>
        private sealed class Field
        {
            private readonly string[] _items;
            private readonly int _min;
            private readonly int _max;
            private readonly string[] _names;

            public Field(string text, int min, int max, string[] names)
            {
                _items = text.Split(',');
                _min = min;
                _max = max;
                _names = names;
                IsAny = text == "*" || text == "?";
                // Plain values only: the field is a fixed list.
                if (!IsAny && _items.All(i => !i.Contains('-') && !i.Contains('/') && i != "*"))
                {
                    Values = _items.Select(i => ParseNumber(i, min, max, names)).Distinct().OrderBy(v => v).ToList();
                }
                else
                {
                    foreach (var item in _items) Parse(item); // validates
                }
            }

            public bool IsAny { get; }
            public List<int> Values { get; }

            public string Describe(string unit, Func<int, string> format, string prefix, string suffix = "", Func<int, int, string> range = null)
            {
                range ??= (a, b) => $"{format(a)} through {format(b)}";
                var plain = new List<string>();
                var steps = new List<string>();
                foreach (var item in _items)
                {
                    var (from, to, step) = Parse(item);
                    if (step == 0)
                    {
                        plain.Add(from == to && unit != "hour" ? format(from) : range(from, to));
                        continue;
                    }
                    var text = $"every {step} {Plural(unit, step)}";
                    if (from != _min || to != _max) text += to == _max ? $" starting at {(unit == "minute" || unit == "second" ? unit + " " : "")}{format(from)}" : $" from {format(from)} through {format(to)}";
                    steps.Add(text);
                }
                var parts = new List<string>();
                if (plain.Count > 0) parts.Add(prefix + JoinAnd(plain) + suffix);
                parts.AddRange(steps);
                return string.Join(", ", parts);
            }

            private static string Plural(string unit, int count)
            {
                if (count == 1) return unit;
                return unit == "day of the week" ? "days of the week" : unit + "s";
            }

            private (int from, int to, int step) Parse(string item)
            {
                var step = 0;
                var slash = item.IndexOf('/');
                if (slash >= 0)
                {
                    step = ParseNumber(item.Substring(slash + 1), 1, _max - _min + 1, null);
                    item = item.Substring(0, slash);
                }
                if (item == "*" || item == "?") return (_min, _max, step);
                var dash = item.IndexOf('-');
                if (dash > 0)
                {
                    return (ParseNumber(item.Substring(0, dash), _min, _max, _names), ParseNumber(item.Substring(dash + 1), _min, _max, _names), step);
                }
                var value = ParseNumber(item, _min, _max, _names);
                return (value, step == 0 ? value : _max, step);
            }

            public static int ParseNumber(string text, int min, int max, string[] names)
            {
                int value;
                if (text.Length > 0 && text.Length < 10 && text.All(char.IsAsciiDigit))
                {
                    value = int.Parse(text, CultureInfo.InvariantCulture);
                }
                else
                {
                    var index = names == null || text.Length != 3 ? -1 : Array.FindIndex(names, n => n.StartsWith(text, StringComparison.OrdinalIgnoreCase));
                    value = index < 0 ? -1 : index + (names.Length == 12 ? 1 : 0);
                }
                if (value < min || value > max) throw new FormatException($"'{text}' is not a value from {min} to {max}.");
                return value;
            }
        }
    }
}
