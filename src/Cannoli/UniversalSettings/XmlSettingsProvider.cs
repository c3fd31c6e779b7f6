/*
 * Stores settings as child elements of a config root in an XDocument, which Load reads from and
 * Save writes to the path in Repository.FileName. Keys are lowercased, so lookups ignore case.
 * Simple values are kept as text and enums are parsed by name, while types declared outside the
 * core library assembly are converted to and from nested XML through TConverter. Changes stay in
 * memory until Save.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using Cannoli.UniversalSettings.Helpers;
using Cannoli.UniversalSettings.Interfaces;

namespace Cannoli.UniversalSettings
{
    public class XmlSettingsProvider : ISettingsProvider
    {
        private XDocument _document = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XElement("config"));

        public string Name { get; set; }
        public ISettingsRepository Repository { get; set; }

        public void Load()
        {
            // A missing file keeps the current document, so a first run starts from the empty
            // config root; a malformed file makes XDocument.Load throw out of Load.
            if (File.Exists(Repository.FileName))
            {
                _document = XDocument.Load(Repository.FileName);
            }
        }

        public void Save()
        {

            // The folder built by LocalRepository may not exist yet, so it is created before the
            // whole document overwrites the file.
            if (!Directory.Exists(Path.GetDirectoryName(Repository.FileName))) Directory.CreateDirectory(Path.GetDirectoryName(Repository.FileName));
            _document.Save(Repository.FileName);
        }

        public T Get<T>(string i_ElementName, T i_Default = default(T))
        {
            T t = i_Default;
            i_ElementName = i_ElementName.ToLowerInvariant();
            XElement elm = null;
            try
            {
                elm = _document.XPathSelectElement(String.Format("config/{0}", i_ElementName));

                if (elm == null) t = i_Default;
                else if (typeof(T).IsEnum) t = (T)Enum.Parse(typeof(T), elm.Value);
                else if (typeof(T).Assembly!=typeof(Object).Assembly)
                {
                    // The element carries the type's name only during conversion; the finally
                    // restores the lowercase key even when FromXElement throws, and in that case
                    // the outer catch leaves t at i_Default.
                    elm.Name = typeof (T).Name;
                    try
                    {
                        t =TConverter.FromXElement<T>(elm);
                    }
                    finally
                    {
                        elm.Name = i_ElementName;
                    }
                }
                else t = (T)TConverter.ChangeType(typeof(T), elm.Value);

            }
            catch (Exception exception)
            {
                exception.ToString();
            }
            return t;
        }

        public void Set<T>(string i_ElementName, T i_Value)
        {
            XElement elm = null;
            i_ElementName = i_ElementName.ToLowerInvariant();
            // Unlike Get, Set has no try, so an invalid key throws to the caller.
            elm = _document.XPathSelectElement(String.Format("config/{0}", i_ElementName));

            if (elm == null)
            {
                // Comparing assemblies separates built-in types such as int or string, which are
                // stored as plain text, from types declared elsewhere, which are stored as nested
                // XML.
                if (typeof(T).Assembly != typeof(Object).Assembly)
                {
                    XElement newElement = TConverter.ToXElement<T>(i_Value);
                    newElement.Name = i_ElementName;
                    _document.Root?.Add(newElement);
                }
                else
                    _document.Root?.Add(new XElement(i_ElementName, TConverter.SafeString(i_Value)));
            }
            else
            {
                if (typeof(T).Assembly != typeof(Object).Assembly)
                {
                    XElement newElement = TConverter.ToXElement<T>(i_Value);
                    newElement.Name = i_ElementName;
                    // ReplaceAll clears the old element's children and attributes and adds only
                    // the new element's child nodes, so the key element keeps its name.
                    elm.ReplaceAll(newElement.Nodes());
                }
                else
                    elm.Value = TConverter.SafeString(i_Value);
            }
        }

        public bool Contains(string i_ElementName)
        {
            i_ElementName = i_ElementName.ToLowerInvariant();
            try
            {
                if (_document.XPathSelectElement(String.Format("config/{0}", i_ElementName)) == null)
                    return false;
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return true;
        }


        public bool Remove(string i_ElementName)
        {
            i_ElementName = i_ElementName.ToLowerInvariant();
            XElement elm = null;
            try
            {
                elm = _document.XPathSelectElement(String.Format("config/{0}", i_ElementName));

                if (elm==null)return true;
                else elm.Remove();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return true;
        }
    }
}
