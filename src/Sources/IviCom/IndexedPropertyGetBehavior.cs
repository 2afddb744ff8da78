using System.Reflection;
using Keysight.CommandExpert.InstrumentAbstraction;

namespace Keysight.CommandExpert.Sources.IviCom
{
	/// <summary>
	/// パラメーターを i 個持つインデックス付きプロパティを Get する IBehavior オブジェクトを表起します。
	/// ここでの i は 2 以上です。
	/// </summary>
	public class IndexedPropertyGetBehavior : Behavior
	{
		/// <summary>
		/// IndexedPropertyGetBehavior クラスを初期化します。
		/// </summary>
		/// <param name="info">プロパティのゲッターのメソッド情報。</param>
		/// <param name="target">操作を起こすオブジェクト。</param>
		/// <param name="prop">プロパティ情報。</param>
		public IndexedPropertyGetBehavior(MethodInfo info, object target, PropertyInfo prop)
			: base(info, target)
		{
			// Stored separately from the getter method because code generation indexes by the
			// property name, while the method supplies the index type and the return type.
			PropertyInfo = prop;
		}

		/// <summary>
		/// プロパティ情報を取得します。
		/// </summary>
		public PropertyInfo PropertyInfo { get; private set; }
	}
}
