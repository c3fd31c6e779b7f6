/*
 * Resolves the full path of a settings file, which XmlSettingsProvider reads through the FileName
 * property. Each constructor gets a company and product name, either from the assembly's
 * AssemblyCompany and AssemblyProduct attributes or from its arguments. It then calls
 * BuildSettingsFilename, which checks the names and joins a base folder chosen by scope with
 * company, product and file name. An optional identifier is appended to the product after a space,
 * which gives a separate folder per identifier.
 */
using System;
using System.IO;
using System.Reflection;
using Cannoli.UniversalSettings.Interfaces;

namespace Cannoli.UniversalSettings
{
    public class LocalRepository : ISettingsRepository
    {
        public LocalRepository(string i_Identifier = null, Scope i_Scope = Scope.User)
        {
            // GetCallingAssembly returns the assembly whose code called this constructor, so the
            // names come from the consuming application rather than from this library.
            Assembly assembly = Assembly.GetCallingAssembly();
            string productName;
            string companyName;
            ExtractInfoFromAssembly(assembly, i_Identifier, out productName, out companyName);
            BuildSettingsFilename(i_Scope, companyName, productName, "Settings.xml");
        }

        public LocalRepository(Assembly i_Assembly, string i_Identifier = null, Scope i_Scope = Scope.User)
        {
            string productName;
            string companyName;
            ExtractInfoFromAssembly(i_Assembly, i_Identifier, out productName, out companyName);
            BuildSettingsFilename(i_Scope, companyName, productName, "Settings.xml");
        }

        public LocalRepository(Assembly i_Assembly, string i_ProductName, string i_Identifier = null, Scope i_Scope = Scope.User)
        {
            string productName;
            string companyName;
            // Here the assembly supplies only the company, but it must still carry a product name
            // or ExtractInfoFromAssembly throws; its adjusted product is discarded and the
            // identifier is appended to i_ProductName instead.
            ExtractInfoFromAssembly(i_Assembly, i_Identifier, out productName, out companyName);
            if (!String.IsNullOrEmpty(i_Identifier)) i_ProductName = i_ProductName + " " + i_Identifier;
            BuildSettingsFilename(i_Scope, companyName, i_ProductName, "Settings.xml");
        }

        /// <summary>
        /// No assembly is consulted, and i_Filename may be a rooted path, in which case company and
        /// product do not shape the result.
        /// </summary>
        public LocalRepository(string i_CompanyName, string i_ProductName, string i_Filename, Scope i_Scope = Scope.User)
        {
            BuildSettingsFilename(i_Scope, i_CompanyName, i_ProductName, i_Filename);
        }

        public Scope Scope { get; set; }
        public string FileName { get; set; }

        #region File Name

        private void BuildSettingsFilename(Scope i_Scope, string i_CompanyName, string i_ProductName, string i_Filename)
        {
            if (string.IsNullOrEmpty(i_ProductName)) throw new Exception("ProductName cannot be null or empty");
            if (string.IsNullOrEmpty(i_Filename)) throw new Exception("Filename cannot be null or empty");

            FileName = i_Filename;
            Scope = i_Scope;

            // A rooted file name is kept as given; otherwise, for company C, product P, identifier
            // X and user scope, the result is LocalApplicationData\C\P X\Settings.xml.
            if (!Path.IsPathRooted(FileName))
            {
                string startFolder = "";

                switch (i_Scope)
                {
                    case Scope.Machine:
                        startFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        break;
                    case Scope.User:
                        startFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        break;
                }
                // Any scope other than Machine or User leaves startFolder empty, so Path.Combine
                // gives a path relative to the current directory, such as C\P\Settings.xml.
                FileName = Path.Combine(startFolder, i_CompanyName, i_ProductName, FileName);
            }
        }

        private static void ExtractInfoFromAssembly(Assembly i_Assembly, string i_Identifier, out string i_Product, out string i_Company)
        {
            AssemblyCompanyAttribute companyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(i_Assembly, typeof(AssemblyCompanyAttribute), false);
            AssemblyProductAttribute productAttr = (AssemblyProductAttribute)Attribute.GetCustomAttribute(i_Assembly, typeof(AssemblyProductAttribute), false);
            i_Company=companyAttr.Company;
            i_Product=productAttr.Product;
            if (String.IsNullOrEmpty(i_Company))throw new Exception(String.Format("Company name not set in AssemblyInfo.cs in assembly:{0}", i_Assembly.FullName));
            if (String.IsNullOrEmpty(i_Product)) throw new Exception(String.Format("Product name not set in AssemblyInfo.cs in assembly:{0}", i_Assembly.FullName));
            if (!String.IsNullOrEmpty(i_Identifier)) i_Product = i_Product + " " + i_Identifier;
        }

        #endregion

        /// <summary>
        /// Returns the resolved path, which is what Settings.ToString prints after a provider's
        /// name.
        /// </summary>
        public override string ToString()
        {
            return FileName;
        }
    }
}
