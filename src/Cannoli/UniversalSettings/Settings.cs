using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Cannoli.UniversalSettings.Interfaces;

namespace Cannoli.UniversalSettings

{
    /// <summary>
    /// Static facade over an ordered provider list. Calls by setting name search providers in list
    /// order and fall back to the first provider. Calls by provider name target one provider,
    /// matched ignoring case.
    /// </summary>
    public static class Settings
    {
        public static List<ISettingsProvider> Providers { get; private set; }

        /// <summary>
        /// Replaces any existing list. The single provider is loaded by AddProvider as it is added.
        /// </summary>
        public static void Intialize(ISettingsProvider i_SettingsProviderImplementation)
        {
            Providers = new List<ISettingsProvider>();
            AddProvider(i_SettingsProviderImplementation);
        }

        /// <summary>
        /// Adopts the caller's list instance itself, so later changes to that list show here.
        /// Providers are not loaded, unlike the single-provider overload; call Load. Names must be
        /// distinct under exact, case-sensitive comparison, although GetProvider matches ignoring
        /// case.
        /// </summary>
        public static void Intialize(List<ISettingsProvider> i_SettingsProvidersImplementation)
        {
            if (i_SettingsProvidersImplementation.Select(d => d.Name).Distinct().Count() != i_SettingsProvidersImplementation.Count)
                throw new Exception("One or more providers have the same name. All providers must have unique name!");
            Providers = i_SettingsProvidersImplementation;
        }

        /// <summary>
        /// Every provider gets a Load attempt before any failure is raised. Then the first captured
        /// exception is rethrown, which ends the loop.
        /// </summary>
        public static void Load()
        {
            List<Exception> exceptions=new List<Exception>();
            foreach (ISettingsProvider provider in Providers)
            {
                try
                {
                    provider.Load();
                }
                catch (Exception exception)
                {
                    exceptions.Add(exception);
                }
            }
            foreach (Exception exception in exceptions)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Same pattern as Load: all providers are attempted, then the first captured exception is
        /// rethrown.
        /// </summary>
        public static void Save()
        {
            List<Exception> exceptions = new List<Exception>();
            foreach (ISettingsProvider provider in Providers)
            {
                try
                {
                    provider.Save();
                }
                catch (Exception exception)
                {
                    exceptions.Add(exception);
                }
            }
            foreach (Exception exception in exceptions)
            {
                throw exception;
            }
        }

        /// <summary>
        /// The duplicate check goes through GetProvider, so names differing only in case count as
        /// duplicates. The provider is loaded before it is added, so a failing Load leaves the list
        /// unchanged. Intialize must have created the list first.
        /// </summary>
        public static void AddProvider(ISettingsProvider i_SettingsProvider)
        {
            if (GetProvider(i_SettingsProvider.Name)!=null)
                throw new Exception(String.Format("A provider with the name ({0}) already exists!", i_SettingsProvider.Name));
            i_SettingsProvider.Load();
            Providers.Add(i_SettingsProvider);
        }

        public static void RemoveProvider(ISettingsProvider i_SettingsProvider)
        {
            Providers.Remove(i_SettingsProvider);
        }

        public static ISettingsProvider GetProvider(string i_ProviderName)
        {
            // Equals is called on the requested name, so a null name throws, and a provider with a
            // null Name never matches.
            return Providers.FirstOrDefault(i_X => i_ProviderName.Equals(i_X.Name, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Get Setting from the Provider holding it, otherwise from First Provider
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_ElementName"></param>
        /// <returns></returns>
        public static T Get<T>(string i_ElementName)
        {
            if (Providers.Count==0) throw new Exception("No providers loaded");

            // The first provider in list order that contains the name wins. A name held by no
            // provider is read from the first provider, which returns the default.
            ISettingsProvider provider = FindSettingInProvider(i_ElementName);
            if (provider != null) return provider.Get<T>(i_ElementName, default(T));

            return Providers.First().Get(i_ElementName, default(T));
        }

        /// <summary>
        /// Get Setting from the Provider holding it, otherwise from First Provider
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_ElementName"></param>
        /// <param name="i_Default"></param>
        /// <returns></returns>
        public static T Get<T>(string i_ElementName, T i_Default)
        {
            if (Providers.Count == 0) throw new Exception("No providers loaded");
            ISettingsProvider provider=FindSettingInProvider(i_ElementName);
            if (provider!=null) return provider.Get<T>(i_ElementName, i_Default);

            return Providers.First().Get(i_ElementName, i_Default);
        }

        /// <summary>
        /// Get Setting from First Provider
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_Expression"></param>
        /// <param name="i_DefaultValue"></param>
        /// <returns></returns>
        public static T Get<T>(Expression<Func<T>> i_Expression, T i_DefaultValue=default(T))
        {
            if (Providers.Count == 0) throw new Exception("No providers loaded");
            // Only the first provider is consulted, unlike the string overloads. ()=>WindowWidth
            // is looked up as "WindowWidth".
            return Providers.First().Get(PropertyName(i_Expression), i_DefaultValue);
        }

        /// <summary>
        /// Get Setting from specific Provider
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_ProviderName"></param>
        /// <param name="i_ElementName"></param>
        /// <param name="i_Default"></param>
        /// <returns></returns>
        public static T Get<T>(string i_ProviderName, string i_ElementName, T i_Default=default(T))
        {
            ISettingsProvider provider = GetProvider(i_ProviderName);
            if (provider == null) throw new Exception(String.Format("Settings provider named:({0}) not found in provider list", i_ProviderName));
            return provider.Get(i_ElementName, i_Default);
        }

        /// <summary>
        /// Get Setting from specific Provider
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_ProviderName"></param>
        /// <param name="i_Expression"></param>
        /// <param name="i_DefaultValue"></param>
        /// <returns></returns>
        public static T Get<T>(string i_ProviderName, Expression<Func<T>> i_Expression, T i_DefaultValue = default(T))
        {
            ISettingsProvider provider = GetProvider(i_ProviderName);
            if (provider == null) throw new Exception(String.Format("Settings provider named:({0}) not found in provider list", i_ProviderName));
            return provider.Get(PropertyName(i_Expression), i_DefaultValue);
        }


        /// <summary>
        /// Remove Setting from first provider
        /// </summary>
        /// <param name="i_ElementName"></param>
        public static void Remove(string i_ElementName)
        {
            if (Providers.Count == 0) throw new Exception("No providers loaded");
            ISettingsProvider provider = FindSettingInProvider(i_ElementName);
            if (provider == null) Providers.First().Remove(i_ElementName.ToLowerInvariant());
            else provider.Remove(i_ElementName.ToLowerInvariant());
        }

        /// <summary>
        /// Remove Setting from specific provider
        /// </summary>
        /// <param name="i_ProviderName"></param>
        /// <param name="i_ElementName"></param>
        public static void Remove(string i_ProviderName, string i_ElementName)
        {
            ISettingsProvider provider = GetProvider(i_ProviderName);
            if (provider == null) throw new Exception(String.Format("Settings provider named:({0}) not found in provider list", i_ProviderName));
            provider.Remove(i_ElementName.ToLowerInvariant());
        }

        /// <summary>
        /// Set Setting in specific Provider
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_ProviderName"></param>
        /// <param name="i_ElementName"></param>
        /// <param name="i_Value"></param>
        public static void Set<T>(string i_ProviderName, string i_ElementName, T i_Value)
        {
            ISettingsProvider provider = GetProvider(i_ProviderName);
            if (provider == null) throw new Exception(String.Format("Settings provider named:({0}) not found in provider list", i_ProviderName));
            // String overloads lowercase the name before handing it to the provider. The
            // expression overloads pass the property name exactly as written.
            provider.Set(i_ElementName.ToLowerInvariant(), i_Value);
        }

        /// <summary>
        /// Set Setting using Property Name in expression
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_ProviderName"></param>
        /// <param name="i_Expression"></param>
        /// <param name="i_Value"></param>
        public static void Set<T>(string i_ProviderName, Expression<Func<T>> i_Expression, T i_Value)
        {
            ISettingsProvider provider = GetProvider(i_ProviderName);
            if (provider == null) throw new Exception(String.Format("Settings provider named:({0}) not found in provider list", i_ProviderName));
            provider.Set(PropertyName(i_Expression), i_Value);
        }

        /// <summary>
        /// Set Setting using Propertyname in expression
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_ProviderName"></param>
        /// <param name="i_Expression"></param>
        public static void Set<T>(string i_ProviderName, Expression<Func<T>> i_Expression)
        {
            ISettingsProvider provider = GetProvider(i_ProviderName);
            if (provider == null) throw new Exception(String.Format("Settings provider named:({0}) not found in provider list", i_ProviderName));
            // PropertyValue runs the expression, so the stored value is whatever the property
            // holds at call time.
            provider.Set(PropertyName(i_Expression), PropertyValue(i_Expression));
        }




        /// <summary>
        /// Set Setting in Providers using property name. Finds Provider with setting on first occurrence, otherwirse uses first provider in list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_ElementName"></param>
        /// <param name="i_Value"></param>
        public static void Set<T>(string i_ElementName, T i_Value)
        {
            if (Providers.Count == 0) throw new Exception("No providers loaded");

            ISettingsProvider provider = FindSettingInProvider(i_ElementName);
            if (provider != null) provider.Set(i_ElementName.ToLowerInvariant(), i_Value);
            else Providers.First().Set(i_ElementName.ToLowerInvariant(), i_Value);
        }

        /// <summary>
        /// Set Setting in Providers using property name. Finds Provider with setting on first occurrence, otherwirse uses first provider in list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_Expression"></param>
        /// <param name="i_Value"></param>
        public static void Set<T>(Expression<Func<T>> i_Expression, T i_Value)
        {
            if (Providers.Count == 0) throw new Exception("No providers loaded");
            ISettingsProvider provider = FindSettingInProvider(PropertyName(i_Expression));
            if (provider != null) provider.Set(PropertyName(i_Expression), i_Value);
            else Providers.First().Set(PropertyName(i_Expression), i_Value);
        }

        /// <summary>
        /// Set Setting in Providers using property name. Finds Provider with setting on first occurrence, otherwirse uses first provider in list. Uses Property value in expression.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="i_Expression"></param>
        public static void Set<T>(Expression<Func<T>> i_Expression)
        {
            if (Providers.Count == 0) throw new Exception("No providers loaded");
            ISettingsProvider provider = FindSettingInProvider(PropertyName(i_Expression));
            if (provider != null) provider.Set(PropertyName(i_Expression), PropertyValue(i_Expression));
            else Providers.First().Set(PropertyName(i_Expression), PropertyValue(i_Expression));
        }

        #region private
        /// <summary>
        /// Finds the provider with the setting
        /// </summary>
        /// <param name="i_ElementName"></param>
        /// <returns></returns>
        public static ISettingsProvider FindSettingInProvider(string i_ElementName)
        {
            // A provider whose Contains throws is skipped as if it lacked the setting. Null means
            // no provider reported it.
            foreach (ISettingsProvider provider in Providers)
            {
              
                // ReSharper disable once EmptyGeneralCatchClause
                    try
                        {
                            if (provider.Contains(i_ElementName)) return provider;
                        }
                        catch
                        {
                        }
                }
           

            return null;
        }

        /// <summary>
        /// Looks for setting in all providers. fills list with all providers that holds the setting
        /// </summary>
        /// <param name="i_ElementName"></param>
        /// <returns></returns>
        public static List<ISettingsProvider> FindSettingInAllProviders(string i_ElementName)
        {
            // Same skipping rule as FindSettingInProvider. The result keeps list order and is
            // empty, not null, when nothing matches.
            List<ISettingsProvider> providersWithSettingIncluded = new List<ISettingsProvider>();
            foreach (ISettingsProvider provider in Providers)
            {
               
                // ReSharper disable once EmptyGeneralCatchClause
                try
                {
                    if (provider.Contains(i_ElementName))
                        providersWithSettingIncluded.Add(provider);
                }
                catch
                {
                }
            }
            return providersWithSettingIncluded;
        }

        private static string PropertyName<T>(Expression<Func<T>> i_Expression)
        {
            // Only a member access is accepted. ()=>obj.Prop yields "Prop", but a boxing
            // conversion such as an int property read as object produces a Convert node and
            // throws.
            if (i_Expression == null) return null;
            MemberExpression member = i_Expression.Body as MemberExpression;
            if (member == null) throw new ArgumentException("Expression must be a property expression. I.e ()=>MyProperty");
            return member.Member.Name;
        }

        private static T PropertyValue<T>(Expression<Func<T>> i_Expression)
        {
            if (i_Expression == null) return default(T);
            // Compiles the expression on every call.
            return i_Expression.Compile().Invoke();
        }


        #endregion

        /// <summary>
        /// One line per provider: its ToString, its quoted name and, when set, its repository. For
        /// a LocalRepository the repository prints as its file path.
        /// </summary>
        public static string ToString()
        {
            string s = "";
            foreach (ISettingsProvider provider in Providers)
            {
                if (provider.Repository != null) s += String.Format("{0} '{1}':{2}\n", provider, provider.Name, provider.Repository);
                else s += String.Format("{0} '{1}'\n", provider, provider.Name);
            }
            return s;
        }
    }
}
