/*
 * Calls a method or reads a property on an Excel COM object by name through late binding, and
 * fills any parameters the caller leaves out with Type.Missing so Excel applies their defaults.
 * Invoke first looks the member up on the given interop type to learn whether it is a method or a
 * property and how many parameters it takes. It then invokes that member on the object's runtime
 * type. The four wrappers only fix that lookup type to the Excel Application class or to Range.
 */
using System;
using System.Reflection;

namespace ElneNia.SoltaRo.AddIn.UI.Shared
{
    static class ExcelUtility
    {
        /// <summary>
        /// Only the first member found under the name decides between method and property; events,
        /// fields and any other member kind return null.
        /// </summary>
        public static TRet Invoke<TRet>(object obj, Type objType, string methodName, params object[] callerParams) where TRet : class
        {
            int paramLen            = 0;
            var members             = objType.GetMember(methodName);
            BindingFlags activeFlag;

            switch (members[0].MemberType)
            {
                case MemberTypes.Method:
                    if (objType.GetMethod(methodName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public) is {} methodInfo) paramLen = methodInfo.GetParameters().Length;
                    activeFlag = BindingFlags.InvokeMethod;
                    break;

                case MemberTypes.Property:
                    if (objType.GetProperty(methodName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public) is {} propertyInfo) paramLen = propertyInfo.GetIndexParameters().Length;
                    activeFlag = BindingFlags.GetProperty;
                    break;

                default:
                    return null;
            }

            // A member that takes no parameters returns null here and is never invoked.
            if (paramLen == 0) return null;
            var args = new object [paramLen];

            for (int i = 0; i < paramLen; i++)
            {
                args[i] = Type.Missing;
            }

            // Caller values fill the leading slots. For example, passing true, true, xlA1 to
            // Range.Address, which has five optional parameters, leaves the last two as Missing.
            callerParams?.CopyTo(args, 0);

            // The as cast gives null when the result is not a TRet.
            return
                obj.GetType().InvokeMember(
                    methodName,
                    activeFlag | BindingFlags.Instance | BindingFlags.Public, null,
                    obj,
                    args) as TRet;
        }

        // ReSharper disable once UnusedMember.Global
        public static TRet ApplicationInvoke<TRet>(object obj, string methodName) where TRet : class
            => Invoke<TRet>(obj, typeof(Microsoft.Office.Interop.Excel.ApplicationClass), methodName);

        public static TRet ApplicationInvoke<TRet>(object obj, string methodName, params object[] Params) where TRet : class
            => Invoke<TRet>(obj, typeof(Microsoft.Office.Interop.Excel.ApplicationClass), methodName, Params);

        // ReSharper disable once UnusedMember.Global
        public static TRet RangeInvoke<TRet>(object obj, string methodName) where TRet : class
            => Invoke<TRet>(obj, typeof(Microsoft.Office.Interop.Excel.Range), methodName);

        public static TRet RangeInvoke<TRet>(object obj, string methodName, params object[] Params) where TRet : class
            => Invoke<TRet>(obj, typeof(Microsoft.Office.Interop.Excel.Range), methodName, Params);
    }
}
