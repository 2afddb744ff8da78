/*
 * Wraps a driver method (a Behavior) or property (an Entity) that is reached through a chain of
 * properties, so that each indexed property in that chain becomes an extra leading parameter of
 * every syntax. Both constructors add one text-or-enum parameter per indexed property, store how
 * many in _repeatParamCount, and point the wrapped resource's GetObject at this instance. Invoke
 * splits incoming arguments by that count, keeps the leading ones in _repeatParams for GetObject,
 * and forwards the rest. Code generation does the same for source code: it builds the access chain
 * from the leading inputs and removes them before delegating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Keysight.CommandExpert.DataModel;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

namespace Keysight.CommandExpert.Sources.IviCom
{
	/// <summary>
	/// IVI ドライバーの動作を表すクラスです。
	/// </summary>
	internal class IviBehavior : IBehavior, IResource
	{
		/// <summary>
		/// 文字列型定義。
		/// </summary>
		private static readonly ScalarType _string = new ScalarType(BaseType.Text);

		/// <summary>
		/// IviSource オブジェクト。
		/// </summary>
		private IviSource _parent;

		/// <summary>
		/// リピートキャパビリティの呼び出し用のパラメーター。
		/// </summary>
		private List<object> _repeatParams;

		/// <summary>
		/// リソースの定義。
		/// </summary>
		private IResource _resource;

		/// <summary>
		/// 動作を呼び出すオブジェクト。
		/// </summary>
		private object _target;

		/// <summary>
		/// プロパティのリスト。
		/// </summary>
		private List<PropertyInfo> _props = new List<PropertyInfo>();

		/// <summary>
		/// リピートキャパビリティのパラメーター数。
		/// </summary>
		private int _repeatParamCount;

		/// <summary>
		/// 構文のリスト。
		/// </summary>
		private List<IBehaviorDescription> _syntaxes = new List<IBehaviorDescription>();

		/// <summary>
		/// IviBehavior のインスタンスを初期化します。
		/// </summary>
		internal IviBehavior(Behavior behavior, IEnumerable<PropertyInfo> props,
			object target, IviSource parent)
		{
			// Kept as IResource; Invoke and GenerateDriverInvokeStatement later cast it to tell a
			// method from a property.
			_resource = behavior;
			_props.AddRange(props);
			_target = target;
			_parent = parent;
			// Each overload of the method yields one wrapped syntax with the same leading
			// parameters. For example, two indexed properties and an overload with 3 parameters
			// give 5 parameters, the first two naming repeated capabilities. With no overloads,
			// _syntaxes stays empty and _repeatParamCount stays 0.
			foreach (var overload in behavior.Syntaxes)
			{
				var parameters = new List<IParameterDescription>();
				foreach (var prop in props)
				{
					// Only indexed properties contribute a leading parameter; plain properties in
					// the chain add none.
					if (prop.GetIndexParameters().Length > 0)
					{
						parameters.Add(GenerateParamDescription(parent, prop));
					}
				}

				_repeatParamCount = parameters.Count;

				parameters.AddRange(overload.Parameters);

				_syntaxes.Add(new BehaviorDescription(parameters, overload.ReturnValues,
					overload.Name, overload.Synopsis));
			}
			// Routes the wrapped behavior's object lookup through this instance, so it uses _props
			// and the repeat parameters stored by the last Invoke.
			behavior.GetObject = GetObject;
		}

		/// <summary>
		/// IviBehavior のインスタンスを初期化します。
		/// </summary>
		internal IviBehavior(Entity entity, IEnumerable<PropertyInfo> props, object target, IviSource parent)
		{
			_props = new List<PropertyInfo>();
			_syntaxes = new List<IBehaviorDescription>();
			_resource = entity;
			_props.AddRange(props);
			_target = target;
			_parent = parent;
			// These leading parameters are shared by the Get and Set syntaxes.
			var parameters = new List<IParameterDescription>();

			foreach (var prop in props)
			{
				if (prop.GetIndexParameters().Length > 0)
				{
					parameters.Add(GenerateParamDescription(parent, prop));
				}
			}

			_repeatParamCount = parameters.Count;

			// Set takes the same leading parameters plus one trailing "value" parameter typed by
			// the entity's overloads.
			var paramsForSet = new List<IParameterDescription>();
			paramsForSet.AddRange(parameters);
			paramsForSet.Add(new ParameterDescription("value", entity.Overloads,
				false, false, entity.Synopsis, false, null));

			var retValue = new ReturnDescription("value", entity.SemanticType, false,
				"The value of this property.");
			// Get is added first and so is syntax 0, and Set is syntax 1; Invoke and
			// GenerateDriverInvokeStatement rely on this order through their syntax == 0 checks.
			var getBehavior = new BehaviorDescription(parameters, new ReturnDescription[] {retValue}, "Get", entity.Synopsis);
			_syntaxes.Add(getBehavior);
			// A read-only property gets only the Get syntax.
			if (entity.WriteAccess)
			{
				var setBehavior = new BehaviorDescription(paramsForSet, new ReturnDescription[0], "Set", entity.Synopsis);
				_syntaxes.Add(setBehavior);
			}
			entity.GetObject = GetObject;
		}

		/// <summary>
		/// シンタックス一覧を取得します。
		/// </summary>
		public IList<IBehaviorDescription> Syntaxes
		{
			get { return _syntaxes; }
		}

		/// <summary>
		/// 動作を実行します。
		/// </summary>
		/// <param name="syntax">動作の構文の値。</param>
		/// <param name="parameters">パラメーター。</param>
		/// <returns>動作の結果。</returns>
		public object[] Invoke(int syntax, params object[] parameters)
		{
			List<object> actualParameteres;

			// Writing to the _repeatParams field is deliberate: the indices stay stored for
			// GetObject until the next Invoke replaces them.
			SplitParameters(parameters, out _repeatParams, out actualParameteres);

			// The IBehavior test comes first, so a resource that is both is invoked as a method.
			var behavior = _resource as IBehavior;
			var entity = _resource as IEntity;
			if (behavior != null)
			{
				return behavior.Invoke(syntax, actualParameteres.ToArray());
			}
			else if (entity != null)
			{
				// Any syntax other than 0 is treated as Set, and its value is the first argument
				// after the repeat parameters; with no such argument, indexing the empty list
				// throws ArgumentOutOfRangeException.
				if (syntax == 0)
				{
					return new[] { entity.Get() };
				}
				else
				{
					entity.Set(actualParameteres[0]);
					return new object[0];
				}
			}

			// Reached only when the resource is neither a behavior nor an entity.
			return null;
		}

		/// <summary>
		/// センシティブヘルプのリンクスキーム風列挙型値リストを取得します。
		/// </summary>
		public System.Collections.Generic.ICollection<HelpLink> HelpLinkValues
		{
			get { return _resource.HelpLinkValues; }
		}

		/// <summary>
		/// 概要を取得します。
		/// </summary>
		public string Synopsis
		{
			get { return _resource.Synopsis; }
		}

		/// <summary>
		/// ID を取得します。
		/// </summary>
		public string Id
		{
			get { return _resource.Id; }
		}

		/// <summary>
		/// 動作呼び出しステートメントの生成を行います。
		/// </summary>
		/// <param name="action">モデルステップ。</param>
		/// <param name="context">コード生成のためのコンテキスト。</param>
		/// <returns>コード生成結果。</returns>
		public System.CodeDom.CodeStatement GenerateDriverInvokeStatement(Keysight.CommandExpert.DataModel.Sequence.DoStep action, Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.CodeGenerationContext context)
		{
			// The last path element is the member name; the repeat-capability chain comes from
			// _props, not from the path.
			var path = new HierarchyPath(action.PathText);
			var accessExp = GenerateDriverAccessExpression(action, path, context);

			var behavior = _resource as Behavior;
			var entity = _resource as Entity;
			if (behavior != null)
			{
				// A clone is changed, so the step's own inputs stay intact. With _repeatParamCount
				// 2, the first two inputs, which are the repeat-capability names, are removed and
				// only the method's own arguments remain.
				DoStep cp = action.Clone() as DoStep;
				for (int i = 0; i < _repeatParamCount; i++)
				{
					cp.Inputs.RemoveAt(0);
				}

				return Keysight.CommandExpert.Sources.IviCom.CodeGeneration.IviCodeGenerator.GenerateDriverInvokeStatement(
					cp, accessExp, behavior, context);
			}
			else if(entity != null)
			{
				// Syntax 0 is Get; anything else is Set.
				if (action.SyntaxIndex == 0)
				{
					var prop = new System.CodeDom.CodePropertyReferenceExpression(accessExp, path.Name);
					// An output bound to a variable is assigned the value; otherwise a new local
					// named from "val" is declared with the property's type.
					if (action.Outputs[0] is VariableReference)
					{
						return new System.CodeDom.CodeAssignStatement(
							new System.CodeDom.CodeVariableReferenceExpression(
								context.GetParameterName((action.Outputs[0] as VariableReference).VariableId)),
							prop);
					}

					string val = context.GetVariableName("val", action, null);
					return new System.CodeDom.CodeVariableDeclarationStatement(entity.PropertyInfo.PropertyType, val, prop);
				}
				else
				{
					// The value is the last input, after the repeat-capability inputs.
					System.CodeDom.CodeExpression valueExp = entity.GenerateValueExpression(action.Inputs.Last(), context);

					return new System.CodeDom.CodeAssignStatement(new System.CodeDom.CodePropertyReferenceExpression(accessExp, path.Name), valueExp);
				}
			}

			return null;
		}

		/// <summary>
		/// ドライバーインスタンスの参照式コードの生成します。
		/// </summary>
		/// <param name="action">モデルステップ。</param>
		/// <param name="path">階層を指し示すパス。</param>
		/// <param name="context">コード生成のためのコンテキスト。</param>
		/// <returns>コード生成結果。</returns>
		private System.CodeDom.CodeExpression GenerateDriverAccessExpression(DoStep action, HierarchyPath path,
			CodeGenerationContext context)
		{
			System.CodeDom.CodeExpression accessExp = new System.CodeDom.CodeVariableReferenceExpression(
				context.GetConfigName(action.InstrumentName));
			// When the first path element is a known IVI interface name, the driver variable is
			// cast to that interface before any member access.
			if (Array.IndexOf(IviSource.IVIInterfaceNames, path[0]) != -1)
			{
				accessExp = new System.CodeDom.CodeCastExpression(path[0], accessExp);
			}

			// iParams counts the indexed properties seen so far, so the n-th indexed property
			// takes the step's n-th input; these are the same leading inputs that Invoke splits
			// off.
			int iParams = 0;
			for (int i = 0; i < _props.Count; i++)
			{
				// For C#, an indexed property named Item becomes an explicit get_Item call on the
				// expression built so far, and no property reference is added. With props Channels
				// then Item and input "CH1", C# gives driver.Channels.get_Item("CH1") and other
				// languages give driver.Channels.Item["CH1"].
				if (_props[i].Name == "Item" && _props[i].GetIndexParameters().Length > 0
					&& context.Language == ProgrammingLanguage.CSharp)
				{
					var iVar = action.Inputs[iParams] as VariableReference;
					if (iVar != null)
					{
						accessExp = new System.CodeDom.CodeMethodInvokeExpression(
							accessExp, "get_Item", new System.CodeDom.CodeVariableReferenceExpression(
								context.GetParameterName(iVar.VariableId)));
					}
					else
					{
						// A literal input is emitted as a constant of its stored value.
						accessExp = new System.CodeDom.CodeMethodInvokeExpression(
							accessExp, "get_Item", new System.CodeDom.CodePrimitiveExpression(action.Inputs[iParams].Value.Value));
					}
					iParams++;
				}
				else
				{
					// Every other property is appended by name; an indexed one is then wrapped in
					// an indexer over the matching input.
					accessExp = new System.CodeDom.CodePropertyReferenceExpression(accessExp, _props[i].Name);
					if (_props[i].GetIndexParameters().Length > 0)
					{
						var iVar = action.Inputs[iParams] as VariableReference;
						if (iVar != null)
						{
							accessExp = new System.CodeDom.CodeIndexerExpression(accessExp,
								new System.CodeDom.CodeVariableReferenceExpression(
									context.GetParameterName(iVar.VariableId)));
						}
						else
						{
							accessExp = new System.CodeDom.CodeIndexerExpression(accessExp,
								new System.CodeDom.CodePrimitiveExpression(action.Inputs[iParams].Value.Value));
						}
						iParams++;
					}
				}
			}

			return accessExp;
		}

		/// <summary>
		/// パラメーターをリピートキャパビリティに設定するパラメーターと、
		/// メソッドに設定するパラメーターに分割します。
		/// </summary>
		/// <param name="parameters">入力パラメーター。</param>
		/// <param name="repeatParameters">リピートキャパビリティのパラメーター。</param>
		/// <param name="actualParameters">実メソッドのパラメーター。</param>
		private void SplitParameters(object[] parameters, out List<object> repeatParameters,
			out List<object> actualParameters)
		{
			// With _repeatParamCount 2 and arguments (a, b, c), repeatParameters is [a, b] and
			// actualParameters is [c]; fewer arguments than the count leave actualParameters
			// empty.
			repeatParameters = new List<object>();
			actualParameters = new List<object>();

			for (int i = 0; i < parameters.Length; i++)
			{
				if (i < _repeatParamCount)
				{
					repeatParameters.Add(parameters[i]);
				}
				else
				{
					actualParameters.Add(parameters[i]);
				}
			}
		}

		/// <summary>
		/// リピートキャパビリティのパラメーター記述を生成します。
		/// </summary>
		/// <param name="parent">IviSource オブジェクト。</param>
		/// <param name="prop">リピートキャパビリティのプロパティ。</param>
		/// <returns>記述。</returns>
		private ParameterDescription GenerateParamDescription(IviSource parent, PropertyInfo prop)
		{
			// The parameter accepts either text or the enum type that parent reports for this
			// repeated capability.
			var dataType = new List<DataType>();
			dataType.Add(_string);

			var repeatCapType = parent.GetRepeatEnumType(prop);
			dataType.Add(repeatCapType);
			// The parameter is named "Item<" plus the name of the property's declaring type plus
			// ">".
			return new ParameterDescription(
				string.Format("Item<{0}>", prop.DeclaringType.Name), dataType, false, false,
				"The name of the repeated capability.",
				false, null);
		}

		/// <summary>
		/// メソッドを呼び出すオブジェクトを取得して返します。
		/// </summary>
		/// <returns>メソッドを呼び出すオブジェクト。</returns>
		private object GetObject()
		{
			// Before any Invoke, _repeatParams is still null when it is passed here.
			return _parent.GetObject(_props, _repeatParams);
		}

		/// <summary>
		/// Declares initialised locals for by-ref out or retval parameters whose outputs are not
		/// bound to variables, so the generated call can pass them; a property-backed resource
		/// returns null instead of an empty list.
		/// </summary>
		public List<System.CodeDom.CodeStatement> GenerateOutParameterDeclarationStatement(DoStep action, CodeGenerationContext context)
		{
			var statements = new List<System.CodeDom.CodeStatement>();
			var behavior = _resource as Behavior;
			if (behavior == null)
			{
				return null;
			}

			var methodInfo = behavior.Method;
			var parameters = methodInfo.GetParameters();
			// OutParams maps each output slot to a position in the method's parameter list, and
			// output index i pairs with OutParams[i].
			for (int index = 0; index < behavior.OutParams.Length; index++)
			{
				if (action.Outputs[index] is VariableReference)
				{
					// A bound output already has a variable, so no local is declared for it.
					continue;
				}

				var param = parameters[behavior.OutParams[index]];
				if (DataType.GetDataType(param.ParameterType) == null)
				{
					// A parameter type with no DataType mapping stops generation with
					// SourceLoadException.
					throw new SourceLoadException(string.Format("Unmatched parameter type ({0}).", param.ParameterType.Name));
				}
				if (param.IsOut || param.IsRetval)
				{
					// Only by-ref parameters get a declaration; an out or retval parameter that is
					// not by-ref produces nothing here.
					if (param.ParameterType.IsByRef)
					{
						string outParamName = context.GetLastOutParameterName(param.Name, action);
						// Value types start at their default value and reference types start at
						// null, so the variable is definitely assigned before it is passed by
						// reference. An enum or struct default is no primitive and is written as
						// the type's default value.
						var initValue = param.ParameterType.GetElementType().IsValueType
								? Activator.CreateInstance(param.ParameterType.GetElementType()) : null;
						var initExp = initValue == null || initValue.GetType().IsPrimitive
								? new System.CodeDom.CodePrimitiveExpression(initValue)
								: (System.CodeDom.CodeExpression)new System.CodeDom.CodeDefaultValueExpression(
									new System.CodeDom.CodeTypeReference(initValue.GetType()));

						// The local uses the element type, so a double& parameter gives a double
						// local initialised to 0.
						var variableInit = new System.CodeDom.CodeVariableDeclarationStatement(
							param.ParameterType.GetElementType(),
							outParamName, initExp);

						statements.Add(variableInit);
					}
				}
			}

			return statements;
		}

		/// <summary>
		/// 動作がジェネリックであるかどうかを取得します。
		/// </summary>
		public bool IsGeneric
		{
			// IviBehavior is never generic, so both generic members return null.
			get { return false; }
		}

		/// <summary>
		/// IsGeneric プロパティが true の場合にジェネリック型パラメーターの型の関連付けを取得します。
		/// それ以外の場合は、null を読み取ります。
		/// </summary>
		public System.Collections.Generic.IReadOnlyCollection<Type> GenericArguments
		{
			get { return null; }
		}

		/// <summary>
		/// IsGeneric プロパティが true の場合にジェネリック型の型パラメーターの Type オブジェクトの配列を取得します。
		/// それ以外の場合は、null を読み取ります。
		/// </summary>
		public System.Collections.Generic.IReadOnlyCollection<Type> GenericParameters
		{
			get
			{
				return null;
			}
			// Assigned values are discarded.
			set
			{
			}
		}
	}
}
