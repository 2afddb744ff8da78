/*
 * Generates IVI-COM code for Get steps, which read a driver entity, in C# and Visual Basic. The
 * invoke statement looks up the step's entity with GetEntity and stores it in the inherited
 * mEntity field. When that value is an Entity, IviCodeGenerator builds the get statement, and each
 * class pairs it with its own language. The declare, finalize, misc and post-invoke parts all
 * return null.
 */
using System.Collections.Generic;
using System.CodeDom;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
using Keysight.CommandExpert.DataModel.Sequence;

namespace Keysight.CommandExpert.Sources.IviCom.CodeGeneration
{
    /// <summary> This code generator is used to generate the Get command. 
    /// The public methods here override the abstract methods defined in
    /// the parent class to generate Invoke driver for different command. 
    /// </summary>
    [CodeGeneratorDescription(Language = "CSharp", API = KnownDrivers.IviDriversApi, Source = "IVI-COM")]
    public class GetStepCsharpCodeGenerator : GetStepCodeGenerator
    {
        /// <summary>
        /// The language paired with every statement this C# generator returns.
        /// </summary>
        private readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("CSharp");

        protected override ICodeStatement GenerateStatement(GetStep step, CodeGenerationContext context)
        {
            // mEntity is overwritten on each call, so a value from a previous step is never reused
            // here.
            mEntity = GetEntity(step);
            if (mEntity == null)
                return null;
            // A found entity that is not an Entity gives null, the same as no entity at all, so no
            // get statement is made for it.
            if (mEntity is Entity)
            {
                return new CodeDomCodeStatement(IviCodeGenerator.GenerateDriverGetStatement(step, (Entity)mEntity, context), mCurrentLanguage);
            }
            else
                return null;
        }
        #region Declare Driver
        protected override IList<ICodeStatement> GenerateDeclareStatement(GetStep step, CodeGenerationContext context)
        {
            // A get step declares nothing of its own here, and the result is null, not an empty
            // list.
            return null;
        }
        #endregion
        #region Finalize
        protected override IList<ICodeStatement> GenerateFinalizeStatement(GetStep step, CodeGenerationContext context)
        {
            return null;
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

    /// <summary> This code generator is used to Generate Get command Step. 
    /// The public methods here override the abstract methods defined in
    /// the parent class to generate Invoke for different command. 
    /// </summary>
    [CodeGeneratorDescription(Language = "VisualBasic", API = KnownDrivers.IviDriversApi, Source = "IVI-COM")]
    public class GetStepVBCodeGenerator : GetStepCodeGenerator
    {
        private readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("VisualBasic");

        protected override ICodeStatement GenerateStatement(GetStep step, CodeGenerationContext context)
        {
            // Same lookup and type check as the C# class, and only the language paired with the
            // result differs.
            mEntity = GetEntity(step);
            if (mEntity == null)
                return null;
            if (mEntity is Entity)
            {
                return new CodeDomCodeStatement(IviCodeGenerator.GenerateDriverGetStatement(step, (Entity)mEntity, context), mCurrentLanguage);
            }
            else
                return null;
        }
        #region Declare Driver
        protected override IList<ICodeStatement> GenerateDeclareStatement(GetStep step, CodeGenerationContext context)
        {
            // Like the C# class, this returns null for the declare, finalize, misc and post-invoke
            // parts.
            return null;
        }
        #endregion
        #region Finalize
        protected override IList<ICodeStatement> GenerateFinalizeStatement(GetStep step, CodeGenerationContext context)
        {
            return null;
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
