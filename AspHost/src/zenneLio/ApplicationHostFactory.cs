using System;
using System.Globalization;
using System.IO;

namespace zenneLio {
	/// <summary>
	/// 创建站点的 ASP.NET 应用程序域
	/// </summary>
	internal static class ApplicationHostFactory {
		/// <summary>
		/// Creates the site's application domain, named after the site, with the data that
		/// System.Web reads when it starts in a hosted domain, and returns the hostType instance
		/// created in it. The host's own assemblies are loaded from the site's bin folder.
		/// </summary>
		public static object CreateApplicationHost(string siteName, Type hostType, string vPath, string pPath) {
			string appId = siteName + "_" + DateTime.UtcNow.Ticks.ToString("x", CultureInfo.InvariantCulture);
			AppDomainSetup setup = new AppDomainSetup {
				ApplicationName = appId,
				ApplicationBase = pPath,
				PrivateBinPath = pPath + "bin",
				ConfigurationFile = pPath + "web.config",
				DynamicBase = Path.GetTempPath(),
			};
			// Pages compile into the domain's dynamic directory, DynamicBase/ApplicationName.
			Directory.CreateDirectory(Path.Combine(setup.DynamicBase, appId));
			AppDomain domain = AppDomain.CreateDomain(siteName, null, setup);

			domain.SetData(".appPath", pPath);
			domain.SetData(".appVPath", vPath);
			domain.SetData(".appId", appId);
			domain.SetData(".domainId", appId);
			domain.SetData(".hostingVirtualPath", vPath);
			domain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
			domain.SetData(".appDomain", "*");
			domain.SetData(".:!MonoAspNetHostedApp!:.", "yes");

			return domain.CreateInstanceAndUnwrap(hostType.Assembly.FullName, hostType.FullName);
		}
	}
}
