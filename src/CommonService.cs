/*
 * Builds a caller label from the stack. It takes the first frame whose method's reflected type
 * lies outside this class's own namespace and joins the full type name, a dot and the method name.
 * It turns '=' and ';' into '_' and cuts the result to 100 characters so it can sit inside a
 * connection string.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Dorvitec.DB
{
    internal static class CommonService
    {
        internal static string GetNameByClassAndMethodExcludeCore()
        {
            StackTrace st = new StackTrace();
            string strNamespace = st.GetFrame(0)?.GetMethod()?.ReflectedType.Namespace;
            // Frame 0 is this method, so the scan starts at frame 1. If every frame is inside the
            // namespace, the scan ends on a null frame and the result is an empty string.
            return joinStringByClassNameAndMethodName(GetFirstOutSideMethod(st, strNamespace, 1));
        }

        private static StackFrame GetFirstOutSideMethod(StackTrace st, string strNamespace, int index)
        {
            StackFrame sf = st.GetFrame(index);
            if (sf != null)
            {
                if (sf.GetMethod()?.ReflectedType.Namespace == strNamespace)
                {
                    index++;
                    return GetFirstOutSideMethod(st, strNamespace, index);
                }
                else
                {
                    return sf;
                }
            }
            return sf;
        }

        /// <summary>
        /// 拼接类名与方法，考虑到考虑异步多线程的情况
        /// </summary>
        private static string joinStringByClassNameAndMethodName(StackFrame sf)
        {
            StringBuilder sb = new StringBuilder();
            MethodBase mb = sf?.GetMethod();
            if (mb != null)
            {
                sb.Append(mb.ReflectedType.FullName);
                sb.Append(".");
                sb.Append(mb.Name);
            }
            // '=' and ';' separate keys and pairs in a connection string, so leaving them in the
            // name would break the entry it is appended to.
            sb.Replace('=', '_')
              .Replace(';', '_');

            //超过100会出错，丢弃，因为不妨碍审计使用
            if (sb.Length > 100)
            {
                sb.Length = 100;
            }
            return sb.ToString();
        }
    }
}
