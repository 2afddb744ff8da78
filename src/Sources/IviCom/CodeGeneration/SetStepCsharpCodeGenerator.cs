/*
 * Emits the C# statement for a set step that writes an IVI-COM driver property, wrapping the
 * CodeDOM assignment from GenerateDriverSetStatement with the C# language. The declare, finalize,
 * misc and post-invoke hooks add nothing.
 */
using System.Collections.Generic;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
using Keysight.CommandExpert.DataModel.Sequence;

namespace Keysight.CommandExpert.Sources.IviCom.CodeGeneration
{
    /// <summary>
    /// The attribute ties this generator to C#, the IVI-COM drivers API and the IVI-COM source.
    /// </summary>
    [CodeGeneratorDescription(Language = "CSharp", API = KnownDrivers.IviDriversApi, Source = "IVI-COM")]
    public class SetStepCsharpCodeGenerator : SetStepCodeGenerator
    {
        private readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("CSharp");

        /// <summary>
        /// Returns null when no entity is found or when it is not an IVI-COM Entity. The entity is
        /// stored in the inherited mEntity field and replaces any earlier one.
        /// </summary>
        protected override ICodeStatement GenerateStatement(SetStep step, CodeGenerationContext context)
        {
            mEntity = GetEntity(step);
            if (mEntity == null)
            {
                return null;
            }
            else if (mEntity is Entity)
            {
                return new CodeDomCodeStatement(step.GenerateDriverSetStatement((Entity)mEntity, context), mCurrentLanguage);
            }
            return null;
        }

        protected override IList<ICodeStatement> GenerateDeclareStatement(SetStep step, CodeGenerationContext context)
        {
            return null;
        }

        protected override IList<ICodeStatement> GenerateFinalizeStatement(SetStep step, CodeGenerationContext context)
        {
            return null;
        }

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
