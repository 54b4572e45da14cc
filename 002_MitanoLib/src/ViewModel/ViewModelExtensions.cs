/*
 * Reads and writes XML elements named after the member in a lambda, so () => obj.Port maps to
 * element "Port". Values are written with ToString and read back through Convert.ChangeType under
 * the current culture. Reads must follow the same element order as the writes.
 */
using System;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Serialization;

namespace Telmevio.Mitano.Configuration.ViewModel
{
    public class ViewModelExtensions
    {
        public static string GetPropertyName<T>(Expression<Func<T>> propertyLambda)
        {
            // Only a member-access body works, so a lambda like () => a + b throws
            // ArgumentException.
            if (!(propertyLambda.Body is MemberExpression me))
                throw new ArgumentException("You must pass a lambda of the form: '() => Class.Property' or '() => object.Property'");

            return me.Member.Name;
        }
    }

    public static class XmlWriterExtensions
    {
        public static void WriteObj<T>(this XmlWriter w, Expression<Func<T>> elem) where T : IXmlSerializable
        {
            w.WriteStartElement(ViewModelExtensions.GetPropertyName(elem));
            // The lambda is compiled and invoked on every call, and the object it returns writes
            // its own content inside the element.
            elem.Compile().Invoke().WriteXml(w);
            w.WriteEndElement();
        }

        public static void Write<T>(this XmlWriter w, Expression<Func<T>> val) where T : struct
        {
            w.WriteElementString(ViewModelExtensions.GetPropertyName(val), val.Compile().Invoke().ToString());
        }

        public static T Read<T>(this XmlReader r, Expression<Func<T>> elem) where T : struct
        {
            return (T)Convert.ChangeType(r.ReadElementString(ViewModelExtensions.GetPropertyName(elem)), typeof(T));
        }
        public static string ReadStr<T>(this XmlReader r, Expression<Func<T>> elem) where T : struct
        {
            // Returns the raw element text, and T only supplies the element name.
            return r.ReadElementString(ViewModelExtensions.GetPropertyName(elem));
        }

        public static void ReadObj<T>(this XmlReader r, Expression<Func<T>> elem) where T : IXmlSerializable
        {
            r.ReadStartElement(ViewModelExtensions.GetPropertyName(elem));
            // The lambda must return an existing instance, which reads the element's content into
            // itself.
            elem.Compile().Invoke().ReadXml(r);
            r.ReadEndElement();
        }
    }
}
