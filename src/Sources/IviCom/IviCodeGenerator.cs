/*
 * Builds CodeDOM for IVI-COM driver use: declaring and creating the driver object, calling
 * Initialize, calling methods, reading and writing indexed properties, and reading and setting
 * plain properties. Each member-access builder starts from GenerateDriverAccessExpression, which
 * refers to the configured driver variable, casts it when the path root is an IVI interface, and
 * walks the middle path elements as properties. The last path element is then used as the member
 * name. Argument and value code comes from GenerateValueExpression, which turns variable
 * references into variable uses and literals into constants, enum members or array creations.
 */
using System;
using System.CodeDom;
using System.Reflection;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

namespace Keysight.CommandExpert.Sources.IviCom
{
	/// <summary>
	/// IVI ドライバーの呼び出しコード生成メソッドを表す静的クラスです。
	/// </summary>
	public static class IviCodeGenerator
	{
		/// <summary>
		/// ドライバーインスタンスの参照式コードの生成を行います。
		/// </summary>
		/// <param name="config">構成名。</param>
		/// <param name="path">階層を特定するためのパス。</param>
		/// <param name="context">コード生成のためのコンテキスト。</param>
		/// <returns>コード生成結果。</returns>
		public static CodeExpression GenerateDriverAccessExpression(string config, HierarchyPath path,
			CodeGenerationContext context)
		{
			CodeExpression accessExp = new CodeVariableReferenceExpression(context.GetConfigName(config));
			if (Array.IndexOf(IviSource.IVIInterfaceNames, path[0]) != -1)
			{
				accessExp = new CodeCastExpression(path[0], accessExp);
			}

			// Skips element 0, the root, and the last element, which callers add as the member.
			// For path A.B.C.D, the result is the driver variable, cast to A when A is an IVI
			// interface name, then .B.C. Element 0 is skipped even when no cast is made.
			for (int i = 1; i < path.Count - 1; i++)
			{
				accessExp = new CodePropertyReferenceExpression(accessExp, path[i]);
			}

			return accessExp;
		}

		/// <summary>
		/// ドライバーの初期化ステートメントの生成を行います。
		/// </summary>
		/// <param name="step">モデルステップ。</param>
		/// <param name="context">コード生成のためのコンテキスト。</param>
		/// <returns>コード生成結果。</returns>
		public static CodeStatement GenerateDriverLoadStatement(DataModel.Sequence.ConnectStep step,
			CodeGenerationContext context)
		{
			// Returns null when the command set is not installed or is not an IviCommandSet.
			var command = ConfigurationManager.GetInstalledCommandSet(step.CommandSetId) as IviCommandSet;
			if (command == null)
			{
				return null;
			}

			// The variable is typed as the first interface the driver class reports through
			// reflection and is set to a new instance of that class.
			return new CodeVariableDeclarationStatement(command.Type.GetInterfaces()[0],
				context.GetConfigName(step.InstrumentName), new CodeObjectCreateExpression(command.Type));
		}

		/// <summary>
		/// ドライバーの初期化ステートメントの生成を行います。
		/// </summary>
		/// <param name="step">モデルステップ。</param>
		/// <param name="context">コード生成のためのコンテキスト。</param>
		/// <returns>コード生成結果。</returns>
		public static CodeStatement GenerateDriverInitializeStatement(DataModel.Sequence.ConnectStep step,
			CodeGenerationContext context)
		{
			if (ConfigurationManager.GetInstalledCommandSet(step.CommandSetId) == null)
			{
				return null;
			}

			// A config key is built from the step only so that IviSource.ParseAddress can split
			// its location into the resource address and the option string.
			var config = ConfigKey.GenerateConfigKey(step.InstrumentName, step.SourceManagerName, step.CommandSetId,
				step.Address, RHFlags.None);

			string address, options;
			IviSource.ParseAddress(config.Location, config.Flags, out address, out options);
			// Calls Initialize(address, false, false, options) on the driver variable; the two
			// middle arguments are always literal false.
			var initExp = new CodeMethodInvokeExpression(
				new CodeVariableReferenceExpression(context.GetConfigName(step.InstrumentName)), "Initialize",
				new CodePrimitiveExpression(address), new CodePrimitiveExpression(false), new CodePrimitiveExpression(false),
				new CodePrimitiveExpression(options));
			return new CodeExpressionStatement(initExp);
		}

		/// <summary>
		/// 値を表す式コードの生成を行います。
		/// </summary>
		/// <param name="type">値の型情報。</param>
		/// <param name="input">入力要素。</param>
		/// <param name="context">コード生成のためのコンテキスト。</param>
		/// <returns>コード生成結果。</returns>
		public static CodeExpression GenerateValueExpression(Type type, IInput input, CodeGenerationContext context)
		{
			var varRef = input as VariableReference;
			if (varRef != null)
			{
				return new CodeVariableReferenceExpression(context.GetParameterName(varRef.VariableId));
			}

			var plain = input as Input;
			// A null input, an input of another kind or a null value yields a null literal.
			if (plain != null && plain.Value.Value != null)
			{
				var val = plain.Value.Value;
				// An enum value stored as text becomes a reference to the member of that name on
				// the enum type.
				if (type.IsEnum && val is string)
				{
					return new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(type), val as string);
				}

				// An array becomes an array-creation expression with each element as a constant.
				var aVal = val as Array;
				if (aVal != null)
				{
					var pVals = new CodePrimitiveExpression[aVal.Length];
					for (int i = 0; i < pVals.Length; i++)
					{
						pVals[i] = new CodePrimitiveExpression(aVal.GetValue(i));
					}

					return new CodeArrayCreateExpression(aVal.GetType(), pVals);
				}
				
				return new CodePrimitiveExpression(val);
			}

			return new CodePrimitiveExpression(null);
		}

		/// <summary>
		/// 動作呼び出しステートメントの生成を行います。
		/// </summary>
		/// <param name="accessExp">インスタンスを表すコード式。</param>
		/// <param name="setting">コード生成の設定。</param>
		/// <param name="behavior">IVI ドライバーの動作。</param>
		/// <param name="action">モデルステップ。</param>
		/// <param name="context">コード生成のためのコンテキスト。</param>
		/// <returns>コード生成結果。</returns>
		public static CodeStatement GenerateDriverInvokeStatement(CodeExpression accessExp,
			CodeGenerationSetting setting, IBehavior behavior, DoStep action, CodeGenerationContext context)
		{
			// プロパティの場合にはロジックが異なる点に注意してください。
			IndexedPropertyGetBehavior getBehavior = behavior as IndexedPropertyGetBehavior;
			// Indexed get and set use only parameter 0 as the index, and the index comes from the
			// step's first input.
			IndexedPropertySetBehavior setBehavior = behavior as IndexedPropertySetBehavior;
			if (getBehavior != null)
			{
				var accessor = new CodeIndexerExpression(
				new CodePropertyReferenceExpression(accessExp, getBehavior.PropertyInfo.Name),
				GenerateValueExpression(getBehavior.Method.GetParameters()[0].ParameterType, action.Inputs[0], context));

				// When the output is a variable, that variable receives the result.
				if (action.Outputs[0] is VariableReference)
				{
					return new CodeAssignStatement(
						new CodeVariableReferenceExpression(
							context.GetParameterName((action.Outputs[0] as VariableReference).VariableId)),
						accessor);
				}

				string val = context.GetVariableName("val", action, null);
				return new CodeVariableDeclarationStatement(getBehavior.Method.ReturnType, val, accessor);
			}

			if (setBehavior != null)
			{
				// For a set, the first input is the index and the second the value, typed by the
				// setter's parameters 0 and 1.
				var accessor = new CodeIndexerExpression(
				new CodePropertyReferenceExpression(accessExp, setBehavior.PropertyInfo.Name),
				GenerateValueExpression(setBehavior.Method.GetParameters()[0].ParameterType, action.Inputs[0], context));

				return new CodeAssignStatement(accessor,
					GenerateValueExpression(setBehavior.Method.GetParameters()[1].ParameterType, action.Inputs[1], context));
			}

			// それ以外の場合
			Behavior methodBehavior = (Behavior)behavior;
			// Any other behavior is treated as a method named by the last path element.
			CodeExpression[] parameters = methodBehavior.GenerateParamExpressions(action, context);
			var invokeExp = new CodeMethodInvokeExpression(accessExp,
				(new HierarchyPath(action.PathText)).Name, parameters);

			var retType = methodBehavior.GetReturnType();
			// A method with no return type gives a bare call statement.
			if (retType == null || retType == typeof(void))
			{
				return new CodeExpressionStatement(invokeExp);
			}

			// The return value goes to the last output; a bound output is assigned, otherwise a
			// new local named from "retval" is declared.
			if (action.Outputs[action.Outputs.Count - 1] is VariableReference)
			{
				return new CodeAssignStatement(
					new CodeVariableReferenceExpression(
						context.GetParameterName((action.Outputs[action.Outputs.Count - 1] as VariableReference).VariableId)),
					invokeExp);
			}

			string rVal = context.GetVariableName("retval", action, null);
			return new CodeVariableDeclarationStatement(retType, rVal, invokeExp);
		}

		/// <summary>
		/// 値を取得するためのコード生成を行います。
		/// </summary>
		/// <param name="setting">コード生成の設定。</param>
		/// <param name="entity">IVI ドライバーのプロパティ。</param>
		/// <param name="step">モデルステップ。</param>
		/// <param name="context">コード生成のためのコンテキスト。</param>
		/// <returns>コード生成結果。</returns>
		public static CodeStatement GenerateDriverGetStatement(CodeGenerationSetting setting,
			Entity entity, GetStep step, CodeGenerationContext context)
		{
			var path = new HierarchyPath(step.PathText);

			var prop = new CodePropertyReferenceExpression(
				GenerateDriverAccessExpression(step.InstrumentName, path, context), path.Name);

			// A bound output receives the value; otherwise a new local named from "val" is
			// declared with the property's type.
			if (step.Output is VariableReference)
			{
				return new CodeAssignStatement(
					new CodeVariableReferenceExpression(
						context.GetParameterName((step.Output as VariableReference).VariableId)),
					prop);
			}

			string val = context.GetVariableName("val", step, null);
			return new CodeVariableDeclarationStatement(entity.PropertyInfo.PropertyType, val, prop);
		}

		/// <summary>
		/// 値を設定するためのコード生成を行います。
		/// </summary>
		/// <param name="setting">コード生成の設定。</param>
		/// <param name="entity">IVI ドライバーのプロパティ。</param>
		/// <param name="step">モデルステップ。</param>
		/// <param name="context">コード生成のためのコンテキスト。</param>
		/// <returns>コード生成結果。</returns>
		public static CodeStatement GenerateDriverSetStatement(CodeGenerationSetting setting,
			Entity entity, SetStep step, CodeGenerationContext context)
		{
			// The entity builds the value expression, which is assigned to the property at the end
			// of the access chain.
			CodeExpression valueExp = entity.GenerateValueExpression(step.Input, context);

			var path = new HierarchyPath(step.PathText);
			return new CodeAssignStatement(
				new CodePropertyReferenceExpression(
					GenerateDriverAccessExpression(step.InstrumentName, path, context),
					path.Name), valueExp);
		}
	}
}
