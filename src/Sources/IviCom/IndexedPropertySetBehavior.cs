using System.Reflection;
using Keysight.CommandExpert.InstrumentAbstraction;

namespace Keysight.CommandExpert.Sources.IviCom
{
	/// <summary>
	/// パラメーターを i 個持つインデックス付きプロパティを Set する IBehavior オブジェクトを表起します。
	/// ここでの i は 2 以上です。
	/// </summary>
	public class IndexedPropertySetBehavior : Behavior
	{
		/// <summary>
		/// IndexedPropertySetBehavior クラスを初期化します。
		/// </summary>
		/// <param name="info">プロパティのゲッターのメソッド情報。</param>
		/// <param name="target">操作を起こすオブジェクト。</param>
		/// <param name="prop">プロパティ情報。</param>
		public IndexedPropertySetBehavior(MethodInfo info, object target, PropertyInfo prop)
			: base(info, target)
		{
			// Stored separately from the getter or setter method because code generation indexes
			// by the property name, while the method supplies the parameter types for index and
			// value.
			PropertyInfo = prop;
		}

		/// <summary>
		/// プロパティ情報を取得します。
		/// </summary>
		public PropertyInfo PropertyInfo { get; private set; }
	}
}
