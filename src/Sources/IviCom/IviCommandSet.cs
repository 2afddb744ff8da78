/*
 * Builds command-set metadata from an IVI configuration-store software module. The name, short
 * name, description and supported models come from the module, and the driver Type comes from its
 * ProgID; the GUID comes from that Type. The revision comment comes from the file version of the
 * driver assembly. The remaining members return fixed values, and every value is set once in the
 * constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Ivi.ConfigServer.Interop;
using Keysight.CommandExpert.InstrumentAbstraction;

namespace Keysight.CommandExpert.Sources.IviCom
{
	/// <summary>
	/// IVI コマンドセットの実装型です。
	/// </summary>
	public class IviCommandSet : ICommandSet
	{
		/// <summary>
		/// IviCommandSet クラスを初期化します。
		/// </summary>
		/// <param name="module">IIVISoftwareModule インターフェイスを実装した COM オブジェクト。</param>
		[SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
		public IviCommandSet(IviSoftwareModule module)
		{
			Name = module.Name;
			ShortName = module.Name;
			Description = module.Description;
			SupportedModels = module.SupportedInstrumentModels;
			Manufacturer = CommandSetManufacturer.Unknown;

			// An unregistered ProgID throws CommandExpertException before any property is set.
			var driverType = IviSource.GetTypeFromProgID(module.ProgID);
			if (driverType == null)
				throw new CommandExpertException("IVI-COM driver not registered: " + module.ProgID);

			string assemblyPath = IviSource.GetAssemblyPath(driverType);
			// __ComObject is the runtime's generic COM wrapper type, which carries no driver
			// metadata. When an assembly path is known, the assembly is loaded and the named type
			// is taken from it; if that name is not found, driverType becomes null and reading its
			// GUID below throws.
			if (driverType.Name == "__ComObject" && assemblyPath != null)
			{
				string typeName = IviSource.GetTypeName(driverType);
				Assembly assembly = System.Reflection.Assembly.LoadFile(assemblyPath);
				if (assembly != null)
				{
					driverType = assembly.GetType(typeName);
				}
			}

			Type = driverType;
			Guid = driverType.GUID.ToString();

			FileVersionInfo fileVersionInfo = null;
			// The version is read only from a file that exists.
			if (assemblyPath != null && File.Exists(assemblyPath))
			{
				fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyPath);
			}

			if (fileVersionInfo == null)
			{
				RevisionComment = string.Empty;
			}
			else
			{
				RevisionComment = string.Format(@"{0}.{1}.{2}.{3}",
					fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart,
					fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
			}
		}

		#region ICommandSet メンバー

		/// <summary>
		/// 名称を取得します。
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// 名称を取得します。
		/// </summary>
		public string ShortName { get; private set; }

		/// <summary>
		/// コマンドセットの説明を取得します。
		/// </summary>
		public string Description { get; private set; }

		/// <summary>
		/// ソースマネージャー名を取得します。
		/// </summary>
		public string SourceManager
		{
			get
			{
				// Every instance reports the same source manager name.
				return "IVI-COM";
			}
		}

		/// <summary>
		/// コマンドセット GUID を取得します。
		/// </summary>
		public string Guid { get; private set; }

		/// <summary>
		/// サポートしているモデルの名称を取得します。
		/// </summary>
		public string SupportedModels { get; private set; }

		/// <summary>
		/// ファームウェアバージョンを取得します。
		/// </summary>
		public string FirmwareVersion
		{
			get
			{
				return "";
			}
		}

		/// <summary>
		/// リビジョン番号を取得します。
		/// </summary>
		public int Revision
		{
			get
			{
				// Revision is always -1; the driver's file version is in RevisionComment.
				return -1;
			}
		}

		/// <summary>
		/// リビジョンコメントを取得します。
		/// </summary>
		public string RevisionComment { get; private set; }

		/// <summary>
		/// コマンドセットのステータスを取得します。
		/// </summary>
		public CommandSetStatus Status
		{
			get { return CommandSetStatus.UserInstalled; }
		}

		/// <summary>
		/// コマンドセットの実装型を取得します。
		/// </summary>
		public Type Type { get; private set; }

		/// <summary>
		/// AssemblyL のサイズをバイト単位で取得します。
		/// </summary>
		public long Size
		{
			// Size is always -1, and Incompatible below is always false.
			get { return -1; }
		}

		/// <summary>
		/// AssemblyL コマンドセットがドライバーヘルパーライブラリや
		/// ソフトウェアプラットフォームのホストアプリケーションに対して
		/// 依存しているかどうかを示します。
		/// </summary>
		public bool Incompatible
		{
			get { return false; }
		}

		/// <summary>
		/// 製造元を取得します。
		/// </summary>
		public CommandSetManufacturer Manufacturer { get; private set; }

		#endregion
	}
}
