/*
 * Supplies the IVI-COM connect-step code for C# and Visual Basic: a declare statement that loads
 * the driver, an invoke statement that initializes it, and a finalize statement that calls Close
 * on it. The two classes differ only in the language object they pass with each statement, since
 * the CodeDom trees come from the same IviCodeGenerator helpers and the same Close expression. The
 * misc and post-invoke parts return null rather than an empty list, so a caller must handle null.
 */
using System.Collections.Generic;
using System.CodeDom;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
using Keysight.CommandExpert.DataModel.Sequence;

namespace Keysight.CommandExpert.Sources.IviCom.CodeGeneration
{
    /// <summary> This code generator is used to generate the Open driver command. 
    /// The public methods here override the abstract methods defined in
    /// the parent class to generate Open driver command for different driver. 
    /// </summary>
    [CodeGeneratorDescription(Language = "CSharp", API = KnownDrivers.IviDriversApi, Source = "IVI-COM")]
    public class ConnectStepCsharpCodeGenerator : ConnectStepCodeGenerator
    {
        /// <summary>
        /// Looked up once per generator instance, and every CodeDomCodeStatement built here carries
        /// it, which ties the language-neutral CodeDom statement to C#.
        /// </summary>
        private readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("CSharp");

        protected override ICodeStatement GenerateStatement(ConnectStep step, CodeGenerationContext context)
        {
            // IviCodeGenerator builds the initialize statement from the step and context, and this
            // method only pairs it with the C# language.
            return new CodeDomCodeStatement(IviCodeGenerator.GenerateDriverInitializeStatement(step, context), mCurrentLanguage);        
        }
        #region Declare Driver
        protected override IList<ICodeStatement> GenerateDeclareStatement(ConnectStep step, CodeGenerationContext context)
        {
            // The declare block holds exactly one statement, the driver load, wrapped read-only so
            // callers cannot add to it.
            return new List<ICodeStatement>
            {
                new CodeDomCodeStatement(IviCodeGenerator.GenerateDriverLoadStatement(step, context), mCurrentLanguage)              
            }.AsReadOnly();
        }
        #endregion
        #region Finalize
        protected override IList<ICodeStatement> GenerateFinalizeStatement(ConnectStep step, CodeGenerationContext context)
        {
            List<ICodeStatement> statements = new List<ICodeStatement>();

            // Close is invoked on the variable named by the context's config name, so it must
            // match the name used when the driver was declared and initialized.
            statements.Add(new CodeDomCodeStatement(new CodeExpressionStatement(new CodeMethodInvokeExpression(new CodeVariableReferenceExpression(context.GetConfigName(step.InstrumentName)), "Close")), mCurrentLanguage));

            return statements.AsReadOnly();
        }
        #endregion
        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context)
        {
            // Null, not an empty list: a connect step has no misc statements here.
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context)
        {
            // Connect steps add nothing after the invoke, in either language.
            return null;
        }
    }

    [CodeGeneratorDescription(Language = "VisualBasic", API = KnownDrivers.IviDriversApi, Source = "IVI-COM")]
    public class ConnectStepVBCodeGenerator : ConnectStepCodeGenerator
    {
        /// <summary>
        /// Same lookup as the C# class but for Visual Basic, and it is the only field that makes
        /// this class differ.
        /// </summary>
        private readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("VisualBasic");

        protected override ICodeStatement GenerateStatement(ConnectStep step, CodeGenerationContext context)
        {
            return new CodeDomCodeStatement(IviCodeGenerator.GenerateDriverInitializeStatement(step, context), mCurrentLanguage);        }
        #region Declare Driver
        protected override IList<ICodeStatement> GenerateDeclareStatement(ConnectStep step, CodeGenerationContext context)
        {
            return new List<ICodeStatement>
            {                
                new CodeDomCodeStatement(IviCodeGenerator.GenerateDriverLoadStatement(step, context), mCurrentLanguage)
            }.AsReadOnly();
        }
        #endregion
        #region Finalize
        protected override IList<ICodeStatement> GenerateFinalizeStatement(ConnectStep step, CodeGenerationContext context)
        {
            List<ICodeStatement> statements = new List<ICodeStatement>();

            // Builds the same Close call as the C# generator, on the variable named by the
            // context's config name for this instrument.
            statements.Add(new CodeDomCodeStatement(new CodeExpressionStatement(new CodeMethodInvokeExpression(new CodeVariableReferenceExpression(context.GetConfigName(step.InstrumentName)), "Close")), mCurrentLanguage));
            return statements.AsReadOnly();
        }
        #endregion
        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }
    }
}
