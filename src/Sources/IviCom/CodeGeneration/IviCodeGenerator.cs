/*
 * Turns sequence steps into CodeDOM trees that drive an IVI-COM driver object held in a generated
 * variable. GenerateDriverLoadStatement declares that variable and creates the driver, and
 * GenerateDriverInitializeStatement emits its Initialize call. The get, set and invoke builders
 * reach their target member through GenerateDriverAccessExpression, which walks a hierarchy path
 * from that variable. GenerateValueExpression turns a step input into a literal, an enum member,
 * an array or a parameter reference. All variable and parameter names come from the
 * CodeGenerationContext.
 */
using System.CodeDom;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

namespace Keysight.CommandExpert.Sources.IviCom.CodeGeneration
{
    public static class IviCodeGenerator
    {
        /// <summary>
        /// Starts from the variable generated for config and casts it when the first segment is an
        /// IVI interface name; any other first segment is dropped. Middle segments become chained
        /// property reads, and the caller adds the last one. For example, A.B.C.D with interface A
        /// gives ((A)drv).B.C.
        /// </summary>
        public static CodeExpression GenerateDriverAccessExpression(this CodeGenerationContext context, string config, HierarchyPath path)
        {
            CodeExpression exp = new CodeVariableReferenceExpression(context.GetConfigName(config));

            if (System.Array.IndexOf(IviSource.IVIInterfaceNames, path[0]) != -1)
            {
                exp = new CodeCastExpression(path[0], exp);
            }

            for (int i = 1; i < path.Count - 1; i++)
            {
                exp = new CodePropertyReferenceExpression(exp, path[i]);
            }
            return exp;
        }


        /// <summary>
        /// Generate the code to create a driver object.
        /// </summary>
        public static CodeStatement GenerateDriverLoadStatement(this ConnectStep step, CodeGenerationContext context)
        {
            // Returns null when the command set is not installed or is not IVI-COM.
            IviCommandSet cs = ConfigurationManager.GetInstalledCommandSet(step.CommandSetId) as IviCommandSet;

            if (cs == null)
            {
                return null;
            }
            // The variable is typed as the first interface of the driver class, and the new object
            // is created from the class itself.
            return new CodeVariableDeclarationStatement(cs.Type.GetInterfaces()[0], context.GetConfigName(step.InstrumentName),
                new CodeObjectCreateExpression(cs.Type));

        }

        public static CodeStatement GenerateDriverInitializeStatement(this ConnectStep step, CodeGenerationContext context)
        {
            if (ConfigurationManager.GetInstalledCommandSet(step.CommandSetId) == null)
            {
                return null;
            }
            ConfigKey key = ConfigKey.GenerateConfigKey(step.InstrumentName, step.SourceManagerName, step.CommandSetId, step.Address);
            string addr, options;
            IviSource.ParseAddress(key.Location, key.Flags, out addr, out options);
           
            // When a replacement exists, address and options become references to variables with
            // those names instead of string literals. The option dictionary must then hold the
            // same instrument key, or the lookup throws.
            if (context.InstrumentAddressReplacementDic.ContainsKey(step.InstrumentName))
            {
                addr = context.InstrumentAddressReplacementDic[step.InstrumentName];
                options = context.InstrumentOptionReplacementDic[step.InstrumentName];

                return new CodeExpressionStatement(
                    new CodeMethodInvokeExpression(
                        new CodeVariableReferenceExpression(
                            context.GetConfigName(step.InstrumentName)), "Initialize",
                        new CodeVariableReferenceExpression(addr),
                        new CodePrimitiveExpression(
                            false),
                        new CodePrimitiveExpression(
                            false),
                        new CodeVariableReferenceExpression(options)));
            }
            return new CodeExpressionStatement(
            new CodeMethodInvokeExpression(
                new CodeVariableReferenceExpression(
                    context.GetConfigName(step.InstrumentName)), "Initialize",
                new CodePrimitiveExpression(
                    addr),
                new CodePrimitiveExpression(
                    false),
                new CodePrimitiveExpression(
                    false),
                new CodePrimitiveExpression(
                    options)));
        }

        /// <summary>
        /// Works by input kind. A variable reference becomes its parameter name. A string given for
        /// an enum type becomes a member reference, for example Mode plus "Auto" gives Mode.Auto.
        /// An array becomes an array creation built from element literals. Any other value becomes
        /// a literal, and a missing or null value becomes null.
        /// </summary>
        public static CodeExpression GenerateValueExpression(System.Type type, IInput input, CodeGenerationContext context)
        {
            if (input is VariableReference)
            {
                return new CodeVariableReferenceExpression(context.GetParameterName((input as VariableReference).VariableId));
            }
            
            else if (input is Input && (input as Input).Value.Value != null)
            {
                var v = (input as Input).Value.Value;
                if (type.IsEnum && v is string)
                {
                    
                    return new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(type), v as string);
                }

                else if (v is System.Array)
                {
                    var array = (System.Array)v;
                    var values =
                        new CodePrimitiveExpression[array.Length];

                    for (var i = 0; i < values.Length; i++)
                    {
                        values[i] = new CodePrimitiveExpression(array.GetValue(i));
                    }
                    return new CodeArrayCreateExpression(array.GetType(), values);
                }
                return new CodePrimitiveExpression(v);
            }
            return new CodePrimitiveExpression(null);
        }

        /// <summary>
        /// Calls the method named by the last path segment. A void or unknown return type gives a
        /// bare call. If the last output is a variable reference, the result is assigned to it;
        /// otherwise a new local based on "retval" is declared. A non-void call needs at least one
        /// output, because the last output is indexed.
        /// </summary>
        public static CodeStatement GenerateDriverInvokeStatement(this DoStep action, CodeExpression accessExp, IBehavior behavior, CodeGenerationContext context)
        {
            Behavior b = (Behavior)behavior;
            CodeExpression[] paramExps = b.GenerateParamExpressions(action, context);
            string method = (new HierarchyPath(action.PathText)).Name;
            CodeExpression invokeExp = new CodeMethodInvokeExpression(accessExp, method, paramExps);

            System.Type rtnType = b.GetReturnType();
            if (rtnType == null || rtnType == typeof(void))
            {
                return new CodeExpressionStatement(invokeExp);
                
            }
            else if ((action.Outputs[action.Outputs.Count - 1]) is VariableReference)
            {
               
                return new CodeAssignStatement(
                    new CodeVariableReferenceExpression(context.GetParameterName((action.Outputs[action.Outputs.Count - 1] as VariableReference).VariableId)), invokeExp);
            }
            else
            {
                return new CodeVariableDeclarationStatement(rtnType, context.GetVariableName("retval", action), invokeExp);
            }
        }

        /// <summary>
        /// Reads the property named by the last path segment. The value is assigned to a parameter
        /// when the output is a variable reference; otherwise a new local based on "val" is
        /// declared with the property's type.
        /// </summary>
        public static CodeStatement GenerateDriverGetStatement(this GetStep step, Entity entity, CodeGenerationContext context)
        {
            HierarchyPath hp = new HierarchyPath(step.PathText);
            CodeExpression accessExp = new CodePropertyReferenceExpression(GenerateDriverAccessExpression(context, step.InstrumentName, hp), hp.Name);
            if (step.Output is VariableReference)
            {
                return new CodeAssignStatement(new CodeVariableReferenceExpression(context.GetParameterName((step.Output as VariableReference).VariableId)), accessExp);
            }
            else
            { 
                string varName = context.GetVariableName("val", step);
                return new CodeVariableDeclarationStatement(entity.PropertyInfo.PropertyType, varName, accessExp);
            }
        }


        /// <summary>
        /// Assigns the input's value expression to the property named by the last path segment.
        /// </summary>
        public static CodeStatement GenerateDriverSetStatement(this SetStep step, Entity entity, CodeGenerationContext context)
        {
            CodeExpression valueExp = entity.GenerateValueExpression(step.Input, context);
            HierarchyPath hp = new HierarchyPath(step.PathText);
            CodeExpression accessExp = new CodePropertyReferenceExpression(GenerateDriverAccessExpression(context, step.InstrumentName, hp), hp.Name);
            return new CodeAssignStatement(accessExp, valueExp);
        }
    }
}
