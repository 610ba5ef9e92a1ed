/*
 * Removes every handler from a named event by finding its backing delegate field through
 * reflection and setting that field to null on the given object. The search walks from the
 * object's type up through its base types.
 */
using System;
using System.Reflection;

namespace ElneNia.Utils.Static
{
    public static class EventUtils
    {
        public static void ClearEventInvocations(this object obj, string eventName)
        {
            var fi = GetEventField(obj.GetType(), eventName);

            // An event with no matching field is left unchanged.
            if (fi == null) return;

            fi.SetValue(obj, null);
        }

        private static FieldInfo GetEventField(this Type type, string eventName)
        {
            FieldInfo field = null;
            while (type != null)
            {
                /* Find events defined as field */
                field = type.GetField(eventName, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
                // A match here must be a delegate-typed field with the event's exact name.
                if (field != null && (field.FieldType == typeof(MulticastDelegate) || field.FieldType.IsSubclassOf(typeof(MulticastDelegate))))
                    break;

                /* Find events defined as property { add; remove; } */
                field = type.GetField("EVENT_" + eventName.ToUpper(), BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                    break;
                type = type.BaseType;
            }

            return field;
        }
    }
}
