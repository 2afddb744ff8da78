/*
 * Generates IVI-COM code for Do steps, which invoke a driver behavior, in C# and Visual Basic.
 * Each generation method that needs the behavior first re-fetches it into the inherited mBehavior
 * field with GetBehavior, so results do not depend on which method ran before, and returns null
 * when no behavior is found. The invoke statement comes from the behavior itself when it is an
 * IviBehavior, and otherwise from the generic IviCodeGenerator invoke path. Declarations come from
 * a Behavior's out variables. The C# class also emits out-parameter declarations in its misc part,
 * which the Visual Basic class leaves null.
 */
using System.Collections.Generic;
using System.CodeDom;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
using Keysight.CommandExpert.DataModel.Sequence;

namespace Keysight.CommandExpert.Sources.IviCom.CodeGeneration
{
    /// <summary> This code generator is used to generate the Do command. 
    /// The public methods here override the abstract methods defined in
    /// the parent class to generate Invoke driver for different command. 
    /// </summary>
    [CodeGeneratorDescription(Language = "CSharp", API = KnownDrivers.IviDriversApi, Source = "IVI-COM")]
    public class DoStepCsharpCodeGenerator : DoStepCodeGenerator
    {
        private readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("CSharp");

        #region Invoke Driver
        protected override ICodeStatement GenerateStatement(DoStep step, CodeGenerationContext context)
        {
            // mBehavior is state shared across this generator's methods, so it is overwritten here
            // rather than trusting a value left by an earlier call for another step.
            mBehavior = GetBehavior(step);
            if (mBehavior == null)
                return null;
            CodeStatement statement;
            // An IviBehavior builds its own invoke. Other behaviors fall back to a driver access
            // expression built from the instrument name and the step's PathText parsed as a
            // HierarchyPath.
            IviBehavior iviBehavior = mBehavior as IviBehavior;
            if (iviBehavior != null)
                statement = iviBehavior.GenerateDriverInvokeStatement(step, context);
            else
                statement = IviCodeGenerator.GenerateDriverInvokeStatement(step, IviCodeGenerator.GenerateDriverAccessExpression(context, step.InstrumentName, new HierarchyPath(step.PathText)), mBehavior, context);
            return new CodeDomCodeStatement(statement, mCurrentLanguage);
        }
        #endregion
        #region Declare Driver
        protected override IList<ICodeStatement> GenerateDeclareStatement(DoStep step, CodeGenerationContext context)
        {
            List<ICodeStatement> statements = new List<ICodeStatement>();

            mBehavior = GetBehavior(step);
            if (mBehavior == null)
                return null;
            // Only a Behavior exposes out-variable statements. Any other non-null behavior yields
            // an empty read-only list, which is distinct from the null returned when no behavior
            // is found.
            if (mBehavior is Behavior)
            {
                foreach (CodeStatement statement in ((Behavior)mBehavior).GenerateOutVariableStatements(step, context))
                {
                    statements.Add(new CodeDomCodeStatement(statement, mCurrentLanguage));
                }
            }

            return statements.AsReadOnly();
        }
        #endregion
        #region Finalize
        protected override IList<ICodeStatement> GenerateFinalizeStatement(DoStep step, CodeGenerationContext context)
        {
            return null;
        }
        #endregion
        /// <summary>
        /// Accepts any SequenceStep, so a step that is not a DoStep is turned away with null before
        /// GetBehavior is called.
        /// </summary>
        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep sequcenceStep, CodeGenerationContext context)
        {           
            List<ICodeStatement> statements = new List<ICodeStatement>();
            DoStep step = sequcenceStep as DoStep;
            if(step==null)
                return null;
            mBehavior = GetBehavior(step);
            if (mBehavior == null)
                return null;
            List<CodeStatement> statementList;
            IviBehavior iviBehavior = mBehavior as IviBehavior;
            if (iviBehavior != null)
            {
                statementList = iviBehavior.GenerateOutParameterDeclarationStatement(step, context);
                // A null list from the behavior passes through as null rather than as an empty
                // list.
                if (statementList == null)
                    return null;
                foreach (CodeStatement statement in statementList)
                {
                    statements.Add(new CodeDomCodeStatement(statement, mCurrentLanguage));
                }
                
                return statements;
            }
            else
                return statements;
            
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }
    }

    /// <summary> This code generator is used to Generate Do command Step. 
    /// The public methods here override the abstract methods defined in
    /// the parent class to generate Invoke for different command. 
    /// </summary>
    [CodeGeneratorDescription(Language = "VisualBasic", API = KnownDrivers.IviDriversApi, Source = "IVI-COM")]
    public class DoStepVBCodeGenerator : DoStepCodeGenerator
    {
        private readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("VisualBasic");

        #region Invoke Driver
        protected override ICodeStatement GenerateStatement(DoStep step, CodeGenerationContext context)
        {
            // Same flow as the C# GenerateStatement, and only the language passed with the result
            // differs.
            mBehavior = GetBehavior(step);
            if (mBehavior == null)
                return null;
            CodeStatement statement;
            IviBehavior iviBehavior = mBehavior as IviBehavior;
            if (iviBehavior != null)
                statement = iviBehavior.GenerateDriverInvokeStatement(step, context);
            else
                statement = IviCodeGenerator.GenerateDriverInvokeStatement(step, IviCodeGenerator.GenerateDriverAccessExpression(context, step.InstrumentName, new HierarchyPath(step.PathText)), mBehavior, context);
            return new CodeDomCodeStatement(statement, mCurrentLanguage);
        }
        #endregion
        #region Declare Driver
        protected override IList<ICodeStatement> GenerateDeclareStatement(DoStep step, CodeGenerationContext context)
        {
            List<ICodeStatement> statements = new List<ICodeStatement>();
            mBehavior = GetBehavior(step);
            if (mBehavior == null)
                return null;
            // As in the C# class, the Behavior check separates an empty result from the null for a
            // missing behavior.
            if (mBehavior is Behavior)
            {
                foreach (CodeStatement statement in ((Behavior)mBehavior).GenerateOutVariableStatements(step, context))
                {
                    statements.Add(new CodeDomCodeStatement(statement, mCurrentLanguage));
                }
            }

            return statements.AsReadOnly();
        }
        #endregion
        #region Finalize
        protected override IList<ICodeStatement> GenerateFinalizeStatement(DoStep step, CodeGenerationContext context)
        {
            return null;
        }
        #endregion
        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context)
        {
            // Unlike the C# class, this returns null for every step, so no out-parameter
            // declarations are produced here.
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }
    }
}
