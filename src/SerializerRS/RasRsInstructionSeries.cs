using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.RapidSync.SerializerRS
{
    /// <summary>
    /// .NET implementation of RAPID program
    /// </summary>
    class RasRsInstructionSeries : RasRsSeriesImpl, IRasInstructionSeries, IRasSeries
    {           
        /// <summary>
        /// Inserts the newSentence before the oldSentence in the program
        /// </summary>
        /// <param name="oldSentence"></param>
        /// <param name="newSentence"></param>
        /// <returns>TRUE if the insertion succeeded</returns>
        public virtual bool InsertSentenceBefore(RasSentence oldSentence, RasSentence newSentence)
        {
            // The old sentence must carry the RsInstruction it was serialized from in UserData;
            // the cast throws if it holds anything else.
            RsInstruction currentInstr = (RsInstruction)oldSentence.UserData;

            RsInstruction instr =
                CreatePathInstructionCall(newSentence);
            if (instr == null)
            {
                return false;
            }

            // Find the previous instruction before instr
            RsInstruction currentPrev = null;
            // Walks to the instruction that precedes the old one, since Add places the new
            // instruction after its second argument. If the old instruction is first, currentPrev
            // stays null; if it is not found, currentPrev ends as the last instruction.
            foreach (RsInstruction i in PathProcedure.Instructions)
            {
                if (i == currentInstr)
                    break;
                currentPrev = i;
            }
           
            // The new instruction goes in before anything is logged, so a failed creation leaves
            // the procedure and the log untouched.
            PathProcedure.Instructions.Add(instr, currentPrev);

            // Log the operation
            LogInstruction(RasLogMessageID.PI_INSERTED_BEFORE, newSentence);
            // Two entries are logged, one naming the inserted instruction and one naming the
            // instruction it was placed before.
            LogInstruction(RasLogMessageID.PI_INSERTED_BEFORE_2, oldSentence);
            return true;
        }



        /// <summary>
        /// Get all sentences from the instruction series
        /// </summary>
        /// <returns>Sentence collection to be fillled out</returns>
        public virtual System.Threading.Tasks.Task<RasSentenceCollection> GetSentencesAsync()
        {
            // The sentence collection is built once, on first request, and the same collection is
            // returned on later calls.
            if (_instructionSeries == null)
            {
                SerializeRoutine();
            }
            return System.Threading.Tasks.Task.FromResult(_instructionSeries);
        }

        /// <summary>
        /// Delete the oldSentence from the Path procedure
        /// </summary>
        /// <param name="oldSentence"></param>
        /// <returns>TRUE if deletion succeeded</returns>
        public virtual bool DeleteSentence(RasSentence oldSentence)
        {
            RsInstruction currentInstr = (RsInstruction)oldSentence.UserData;

            // The instruction is removed from its own parent procedure, which need not be
            // PathProcedure.
            RsPathProcedure proc = (RsPathProcedure)currentInstr.Parent;
            proc.Instructions.Remove(currentInstr);

            // Log the operation
            LogInstruction(RasLogMessageID.PI_DELETED, oldSentence);
            // Always reports success; removal failures are not detected here.
            return true;
        }


        /// <summary>
        /// Inserts the sentence in the program (add it last in the Path procedure
        /// </summary>
        /// <param name="newSentence"></param>
        /// <returns>TRUE if the insertion succeeded</returns>
        public virtual System.Threading.Tasks.Task<bool> InsertSentenceAsync(RasSentence newSentence)
        {
            RsInstruction instr =
                CreatePathInstructionCall(newSentence);
            if (instr == null)
            {
                return System.Threading.Tasks.Task.FromResult(false);
            }
            PathProcedure.Instructions.Add(instr);
          
            // Log the operation
            LogInstruction(RasLogMessageID.PI_INSERTED, newSentence);
            return System.Threading.Tasks.Task.FromResult(true);
        }

        /// <summary>
        /// Replace the oldSentence with the newSentence in the program
        /// </summary>
        /// <param name="oldSentence"></param>
        /// <param name="newSentence"></param>
        /// <returns>TRUE if the replace succeeded</returns>
        public virtual System.Threading.Tasks.Task<bool> ReplaceSentenceAsync(RasSentence oldSentence, RasSentence newSentence)
        {
            RsInstruction currentInstr = (RsInstruction)oldSentence.UserData;
            RsPathProcedure pathProc = (RsPathProcedure)currentInstr.Parent;
            // A sentence that cannot be turned into an instruction throws here, whereas the insert
            // methods return false in that case.
            RsInstruction newInstr = CreatePathInstructionCall(newSentence);
            if (newInstr == null)
            {
                throw new ApplicationException("Failed to create instruction");
            }

            // Insert the new instruction before the existing instruction and remove the existing
            pathProc.Instructions.Add(newInstr, currentInstr);
            pathProc.Instructions.Remove(currentInstr);

            return System.Threading.Tasks.Task.FromResult(true);
        }


        public virtual System.Threading.Tasks.Task<bool> ReplaceTokenAsync(RasToken oldToken, RasToken newToken)
        {
            // Token-level replacement is not supported, so this always reports failure.
            return System.Threading.Tasks.Task.FromResult(false);
        }




        /// <summary>
        /// Sets the LOCAL attribute of the Path procedure
        /// </summary>
        public System.Threading.Tasks.Task BeginEditAsync(List<string> attribs)
        {

            // Only the presence of "LOCAL" matters; any other attributes in the list are ignored.
            PathProcedure.Local = attribs.Contains("LOCAL");
            return System.Threading.Tasks.Task.FromResult(0);
        }




        /// <summary>
        /// Must be called when use of RAS object is no longer needed
        /// </summary>
        public void FinishEdit()
        {
            // No implementation in the RobotStudio API implementation
        }



        #region Help methods
        /// <summary>
        /// Creates a move, action or path call instruction from the sentence
        /// </summary>
        /// <param name="newSentence"></param>
        /// <returns>The created instruction or null</returns>
        private RsInstruction CreatePathInstructionCall(
            RasSentence             newSentence)
        {
            string instructionName;
            RasToken.TokenType tokType;
            // The instruction name comes from the sentence's name token, while the branch below is
            // chosen by the type of the first token.
            newSentence.GetInstructionNameTokenData(out tokType,out instructionName);

            if (newSentence.Tokens[0].Type == RasToken.TokenType.PathInstruction)
            {
                RsInstructionDescription instrDescription;
                // An unknown instruction name leaves the description null and returns null, so
                // callers see an insert failure rather than an exception.
                Task.InstructionDescriptions.TryGetInstructionDescription(instructionName, out instrDescription);
                if (instrDescription == null)
                {
                    return null;
                }
                if (instrDescription is RsMoveInstructionDescription)
                {
                    return CreateMoveInstructionCall(newSentence, instructionName, instrDescription as RsMoveInstructionDescription);
                }
                else if (instrDescription is RsActionInstructionDescription)
                {
                    return CreateActionInstructionCall(newSentence, instructionName, instrDescription as RsActionInstructionDescription);
                }
                else
                {
                    // A description that is neither a move nor an action is treated as a caller
                    // error.
                    throw new ArgumentException("instructionDescription must point to an implementing RsMoveInstruction or RsActionInstruction");
                }
            }
            else if (newSentence.Tokens[0].Type == RasToken.TokenType.PathCall)
            {
                // We have a Path call instruction
                return new RsPathCallInstruction(instructionName);
            }
            // A first token that is neither an instruction nor a path call produces no
            // instruction.
            return null;
        }

        /// <summary>
        /// Creates a move instruction from the sentence
        /// </summary>
        /// <param name="newSentence"></param>
        /// <param name="instructionName"></param>
        /// <param name="moveDescription"></param>
        /// <returns>The created instruction or null</returns>
        private RsInstruction CreateMoveInstructionCall(
            RasSentence             newSentence,
            string                  instructionName,
            RsMoveInstructionDescription moveDescription)
        {
            // Trigg and Extj motion types cannot be built by the placeholder paths below.
            if (moveDescription.MotionType == MotionType.Trigg || moveDescription.MotionType == MotionType.Extj)
            {
                throw new ApplicationException("moveDescription has invalid motion type");
            }

            // Only a joint move whose parameters include a joint target uses the jointtarget path.
            // A joint move without one, and every other motion type, falls through to the
            // robtarget path.
            if (moveDescription.MotionType == MotionType.Joint)
            {
                // joint or robot move instruction
                RsInstructionParameter jointTargetParam = (from paramGroup in moveDescription.InstructionParameterGroups.Cast<RsInstructionParameterGroup>()
                                          from param in paramGroup.InstructionParameters.Cast<RsInstructionParameter>()
                                          select new { paramGroup , param } into a
                                          where a.param.PointType == RsPointType.JointTarget
                                          select a.param).FirstOrDefault();
                if (jointTargetParam != null)
                {
                    return CreateJointTargetMoveInstructionCall(newSentence, instructionName, moveDescription);
                }
            }


            // not joint or robot move instruction
            return CreateRobtargetMoveInstructionCall(newSentence ,instructionName, moveDescription.MotionType, moveDescription);
        }

        /// <summary>
        /// Creates an action instruction from the sentence
        /// </summary>
        /// <param name="newSentence"></param>
        /// <param name="instructionName"></param>
        /// <param name="actionDescription"></param>
        /// <returns>The created instruction or null</returns>
        private RsInstruction CreateActionInstructionCall(
            RasSentence             newSentence,
            string                  instructionName,
            RsActionInstructionDescription actionDescription)
        {
            // Only the first template is used; an action with no templates gives null.
            RsInstructionTemplate template = actionDescription.InstructionTemplates.FirstOrDefault();
            if (template == null)
            {
                return null;
            }
            
            RsActionInstruction placeHolder =
                RapidHelper.CreateActionInstructionPlaceHolder(
                    Task, instructionName, template.Name);
            
            // Both enumerators are shared across all arguments, so sentence arguments must appear
            // in the same order as the description's parameters. Once a match is found the search
            // continues forward and never rewinds.
            IEnumerator enumInstrParameters =   placeHolder.InstructionArguments.GetEnumerator();
            IEnumerator enumParameterGroups = actionDescription.InstructionParameterGroups.GetEnumerator();

            if (enumParameterGroups == null)
            {
                throw new InvalidOperationException();
            }

            // The prototype supplies the parameter list used to decode each argument token's name
            // and value.
            RasPathInstruction proto = FindRasPathInstruction(instructionName);
            if (proto == null)
            {
                throw new ApplicationException($"Invalid instruction name {instructionName} - is it specified in process template file?");
            }

            // Loop through all tokens in new sentence that are NOT the instruction name!
            foreach (RasToken newArgToken in newSentence.Tokens.Skip(1))
            {
                // Every argument token must have a known argument type, or the whole sentence is
                // rejected.
                if (newArgToken.ArgType == RasToken.ArgumentType.atNotApplicable)
                {
                    throw new ArgumentException("Invalid token argument type");
                }

                string argName, argValue;
                RasToken.TokenType argType;
                newArgToken.GetArgumentData(proto.Parameters, out argName, out argValue, out argType);

                RsInstructionParameter instrParameter;
                RsInstructionArgument argument;
                
                if (false == FindNextParameterAndArgument(enumParameterGroups, enumInstrParameters, argName, out instrParameter, out argument))
                {
                    throw new ArgumentException("The instruction argument is not found in the description");
                }

                // Assign a user value...
                argument.Enabled = true;
                // Action arguments take the value text as given, with no inline data created.
                argument.Value = argValue;
            }

            return placeHolder;
        }

        /// <summary>
        /// Creates a joint target move instruction from the sentence
        /// </summary>
        /// <param name="newSentence"></param>
        /// <param name="instructionName"></param>
        /// <param name="moveDescription"></param>
        /// <returns>The created instruction or null</returns>
        private RsInstruction CreateJointTargetMoveInstructionCall(RasSentence newSentence, string instructionName, RsMoveInstructionDescription moveDescription)
        {
            #region placeholder
            RsProcessTemplate processTemplate = null;
            RsProcessDefinition processDefinition = null;
            // Joint moves look up their process definition with MotionType.Joint, whatever motion
            // type the description carries.
            if (false == FindMoveInstructionGroupByContent(instructionName, MotionType.Joint, out processDefinition, out processTemplate))
            {
                throw new ArgumentException("No template found for instruction " + instructionName);
            }

            RsMoveInstruction placeHolder =
                RapidHelper.CreateMoveInstructionPlaceHolder(
                    Task, processDefinition, processTemplate,
                    MotionType.Joint);

            IEnumerator enumInstrArguments = placeHolder.InstructionArguments.GetEnumerator();
            IEnumerator enumParameterGroups = moveDescription.InstructionParameterGroups.GetEnumerator();
            if (enumParameterGroups == null)
            {
                throw new InvalidOperationException();
            }

            RasPathInstruction proto = FindRasPathInstruction(instructionName);
            if (proto == null)
            {
                throw new ApplicationException($"Invalid instruction name {instructionName} - is it specified in process template file?");
            }

            // Loop through all tokens in new sentence that are NOT the instruction name!
            foreach (RasToken newArgToken in newSentence.Tokens.Skip(1))
            {
                if (newArgToken.ArgType == RasToken.ArgumentType.atNotApplicable)
                {
                    throw new ArgumentException("Invalid token argument type");
                }

                string argName, argValue;
                RasToken.TokenType argType;
                newArgToken.GetArgumentData(proto.Parameters, out argName, out argValue, out argType);

                RsInstructionParameter instrParameter;
                RsInstructionArgument argument;

                // A parameter name missing from the description, or given out of order, ends the
                // search and throws.
                if (false == FindNextParameterAndArgument(enumParameterGroups, enumInstrArguments, argName, out instrParameter, out argument))
                {
                    throw new ArgumentException("The instruction argument is not found in the description");
                }

                // Assign a user value...
                argument.Enabled = true;

                // Check what strings we need to assign
                string setValue = string.Empty;
                RsDataDeclaration dataDeclaration = null;

                // A literal of another type than jointtarget (speed, zone) is no inline target:
                // it is written as given.
                if(newArgToken.ArgType == RasToken.ArgumentType.atOther || (newArgToken.ArgType == RasToken.ArgumentType.atLiteral
                    && string.Compare("jointtarget", instrParameter.DataType, StringComparison.OrdinalIgnoreCase) != 0))
                {
                    // Other
                    setValue = argValue;
                }
                else if(newArgToken.ArgType == RasToken.ArgumentType.atName)
                {
                    // atName: Name of existing variable
                    dataDeclaration = Task.FindDataDeclarationFromModuleScope(argValue, _part.RoutineId.ModuleName);
                    // The name is written as given even when no matching declaration exists; the
                    // lookup result is not used here.
                    setValue = argValue;
                }
                else if (newArgToken.ArgType == RasToken.ArgumentType.atLiteral)
                {
                    // atLiteral: Literal value so we need to create inline data instance 
                    dataDeclaration = RasRsSerializationHelper.CreateInlineDataDeclaration(Task, PathProcedure.ModuleName, "jointtarget");
                    setValue = dataDeclaration.Name;

                    // Set InitialExpression
                    bool setResult = dataDeclaration.SetInitialExpression(argValue);

                    // On a bad literal the new declaration is removed so no orphan remains.
                    // Declarations created for earlier arguments of the same sentence are kept,
                    // and null is returned instead of throwing.
                    if (false == setResult)
                    {
                        // failed to set initial expression!
                        Task.DataDeclarations.Remove(dataDeclaration); // Remove the data declaration we just created
                        return null;
                    }
                }

                // commit value
                argument.Value = setValue;

            }
            return placeHolder;
            #endregion
        }

        /// <summary>
        /// Creates a robtarget move instruction from the sentence
        /// </summary>
        /// <param name="newSentence"></param>
        /// <param name="instructionName"></param>
        /// <param name="motionType"></param>
        /// <param name="moveDescription"></param>
        /// <returns>The created instruction or null</returns>
        private RsInstruction CreateRobtargetMoveInstructionCall(RasSentence newSentence, string instructionName, MotionType motionType, RsMoveInstructionDescription moveDescription)
        {
            #region placeholder
            RsProcessTemplate processTemplate = null;
            RsProcessDefinition processDefinition = null;

            if (false == FindMoveInstructionGroupByContent(instructionName, motionType, out processDefinition, out processTemplate))
            {
                throw new ArgumentException("No template found for instruction " + instructionName);
            }

            RsMoveInstruction placeHolder =
                RapidHelper.CreateMoveInstructionPlaceHolder(
                    Task, processDefinition, processTemplate,
                    motionType);

            IEnumerator enumInstrArguments = placeHolder.InstructionArguments.GetEnumerator();
            IEnumerator enumParameterGroups = moveDescription.InstructionParameterGroups.GetEnumerator();



            RasPathInstruction proto = FindRasPathInstruction(instructionName);
            if (proto == null)
            {
                throw new ApplicationException($"Invalid instruction name {instructionName} - is it specified in process template file?");
            }

            // Declarations are collected by point type while arguments are read, then linked to
            // targets once the work object is known. A later argument of the same kind replaces an
            // earlier one.
            RsDataDeclaration dataDeclSetPoint = null;
            RsDataDeclaration dataDeclToPoint = null;
            RsDataDeclaration dataDeclViaPoint = null;
            RsDataDeclaration dataDeclWorkObject = null;
            RsDataDeclaration dataDeclOther = null;
            List<RsDataDeclaration> inlineDeclarations = new List<RsDataDeclaration>();

            // Loop through all tokens in new sentence that are NOT the instruction name!
            foreach (RasToken newArgToken in newSentence.Tokens.Skip(1))
            {
                if (newArgToken.ArgType == RasToken.ArgumentType.atNotApplicable)
                {
                    throw new ArgumentException("Invalid token argument type");
                }

                string argName, argValue;
                RasToken.TokenType argType;
                newArgToken.GetArgumentData(proto.Parameters, out argName, out argValue, out argType);

                RsInstructionParameter instrParameter;
                RsInstructionArgument argument;

                if (false == FindNextParameterAndArgument(enumParameterGroups, enumInstrArguments, argName, out instrParameter, out argument))
                {
                    throw new ArgumentException("The instruction argument is not found in the description");
                }


                argument.Enabled = true;

                // Check what strings we need to assign
                string setValue = string.Empty;

                RsDataDeclaration dataDeclaration = null;

                // For atOther, and a literal of another type than robtarget (speed, zone, work
                // object), the argument takes the text as given, and no declaration is tracked
                // for target creation.
                switch (newArgToken.ArgType == RasToken.ArgumentType.atLiteral
                    && string.Compare("robtarget", instrParameter.DataType, StringComparison.OrdinalIgnoreCase) != 0
                    ? RasToken.ArgumentType.atOther : newArgToken.ArgType)
                {
                    case RasToken.ArgumentType.atOther:
                        // Other
                        setValue = argValue;
                        break;

                    case RasToken.ArgumentType.atName:
                    case RasToken.ArgumentType.atLiteral:
                        if (newArgToken.ArgType == RasToken.ArgumentType.atName)
                        {
                            // atName: Name of existing variable
                            dataDeclaration = Task.FindDataDeclarationFromModuleScope(argValue, _part.RoutineId.ModuleName);
                            setValue = argValue;
                        }
                        else
                        {
                            // atLiteral: Literal value so we need to create inline data instance 
                            dataDeclaration = RasRsSerializationHelper.CreateInlineDataDeclaration(Task, PathProcedure.ModuleName, "robtarget");
                            setValue = dataDeclaration.Name;
                            inlineDeclarations.Add(dataDeclaration);

                            // Set InitialExpression
                            bool setResult = dataDeclaration.SetInitialExpression(argValue);

                            if (false == setResult)
                            {
                                // failed to set initial expression!
                                inlineDeclarations.ForEach(d => Task.DataDeclarations.Remove(d)); // Remove the data declarations this sentence created
                                return null;
                            }
                        }

                        // Arguments are sorted by point type. A parameter without a point type
                        // counts as the work object if its data type is wobjdata, compared
                        // ignoring case.
                        switch (instrParameter.PointType)   // Assign dataDecl accordingly
                        {
                            case RsPointType.ToPoint:
                                dataDeclToPoint = dataDeclaration;
                                break;
                            case RsPointType.ViaPoint:
                                dataDeclViaPoint = dataDeclaration;
                                break;
                            case RsPointType.SetPoint:
                                dataDeclSetPoint = dataDeclaration;
                                break;
                            default:
                                if (0 == string.Compare("wobjdata", instrParameter.DataType, true))
                                    dataDeclWorkObject = dataDeclaration;
                                else
                                    dataDeclOther = dataDeclaration;
                                break;

                        }
                        break;
                }

                argument.Value = setValue;
            }

            // Now connect the data declarations if needed...
            if (dataDeclWorkObject == null)
            {
                // With no work-object argument, the task's wobj0 declaration is used. If none is
                // found, no targets are ensured.
                dataDeclWorkObject = Task.FindDataDeclarationFromModuleScope("wobj0", string.Empty);
            }

            if (dataDeclWorkObject != null)
            {
                if (dataDeclToPoint != null)
                {
                    // Each point given by name or literal gets a target under the chosen work
                    // object.
                    EnsureTarget(dataDeclWorkObject, dataDeclToPoint);
                }

                if (dataDeclViaPoint != null)
                {
                    EnsureTarget(dataDeclWorkObject, dataDeclViaPoint);
                }

                if (dataDeclSetPoint != null)
                {
                    EnsureTarget(dataDeclWorkObject, dataDeclSetPoint);
                }


            }


            return placeHolder;
            #endregion
        }
        /// <summary>
        /// Moves both enumerators forward in step. A parameter group that is entered is fully
        /// consumed, and when no parameter in it matches, the loop goes on to the next group. The
        /// argument enumerator also advances until a matching name is found, so arguments that are
        /// skipped cannot be found again. Names are compared ignoring case, and an empty name on
        /// either side throws.
        /// </summary>
        private bool FindNextParameterAndArgument(IEnumerator enumParamGroup, IEnumerator enumArgument, string parameterName, out RsInstructionParameter instrParameter, out RsInstructionArgument instrArgument)
        {
            instrArgument = null;
            instrParameter = null;
            while (enumParamGroup.MoveNext())
            {
                RsInstructionParameterGroup paramGroup = (RsInstructionParameterGroup)enumParamGroup.Current;
                // Loop through params
                foreach (RsInstructionParameter param in paramGroup.InstructionParameters)
                {
                    // Evaluate ArgumentName
                    string name = param.Name;
                    if (string.IsNullOrEmpty(name))
                    {
                        throw new InvalidOperationException();
                    }
                    if (String.Compare(parameterName, name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Loop through instruction arguments
                        while (enumArgument.MoveNext())
                        {
                            RsInstructionArgument arg = (RsInstructionArgument)enumArgument.Current;
                            name = arg.Name;
                            if (string.IsNullOrEmpty(name))
                            {
                                throw new InvalidOperationException();
                            }
                            if (String.Compare(parameterName, name, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // We found it!
                                instrArgument = arg;
                                instrParameter = param;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }



        /// <summary>
        /// Ensures that a target exists for the work object and point
        /// </summary>
        /// <param name="workObject"></param>
        /// <param name="toPoint"></param>
        private void EnsureTarget(
            RsDataDeclaration   workObject,
            RsDataDeclaration   toPoint)
        {
            // Targets are matched by reference on both the work object and the robtarget, so an
            // existing pair is never duplicated.
            RsTarget target = Task.Targets.FirstOrDefault(t => t.WorkObject == workObject && t.RobTarget == toPoint);
            if (target != null)
            {
                return;
            }
            // The casts require the declarations to be an RsWorkObject and an RsRobTarget;
            // otherwise they throw.
            target  = new RsTarget((RsWorkObject)workObject, (RsRobTarget)toPoint);
            // The target takes the robtarget's name, so an inline literal's target carries the
            // generated inline name.
            target.Name = toPoint.Name;
            Task.Targets.Add(target);
            ((RsRobTarget)toPoint).ConfigurationStatus = ConfigurationStatus.Applied;
        }



        /// <summary>
        /// Log the successful translation of a RobotStudio instruction
        /// </summary>
        /// <param name="code">Message code</param>
        /// <param name="sentence">Sentence holding the instruction name</param>
        private void LogInstruction(RasLogMessageID code, RasSentence sentence)
        {
            if (false == LogEnabled())
            {
                return;
            }
            RasToken.TokenType type;
            string name;
            sentence.GetInstructionNameTokenData(out type, out name);
            // The log content is always empty; only the message code and instruction name are
            // recorded.
            AddToLog(code, name, String.Empty);
        }
        /// <summary>
        /// Fidns the process definition and styule which is capable of matching the instruction
        /// template and its dependencies pieces
        /// </summary>
        /// <param name="instructionName"></param>
        /// <param name="motionType"></param>
        /// <param name="processDefinition"></param>
        /// <param name="processTemplate"></param>
        /// <returns></returns>
        private bool FindMoveInstructionGroupByContent(
            string instructionName,
            MotionType motionType,
            out RsProcessDefinition processDefinition,
            out RsProcessTemplate processTemplate)
        {
            // The first process definition whose move description name for this motion type
            // matches wins; the comparison is case-sensitive.
            processDefinition = Task.ProcessDefinitions.Where(p =>
                    0 == String.Compare(
                        p.GetMoveInstructionDescriptionName(motionType),
                        instructionName, false)
                    ).FirstOrDefault();
            processTemplate = null;
            if (processDefinition == null)
            {
                return false;
            }

            // The template must provide a template for the motion type, or the lookup fails even
            // though a definition matched.
            processTemplate =
                processDefinition.ProcessTemplates.Where(t => t.GetTemplate(motionType) != null).FirstOrDefault();

            return processTemplate != null;
        }
        #endregion
    }
}
