/*
 * Checks vendor-specific custom commands and their parameters against the CustomCommandAttribute
 * and ParameterAttribute metadata on the public members of CommandConstants. It also builds help
 * text and a command list from that same metadata. VerifyCommandParameters is the main entry
 * point: it finds the command's member by reflection, then checks each supplied parameter's name,
 * length, type and allowed values. After that, it requires every declared parameter that was not
 * supplied unless that parameter is optional under its condition. It reports the first problem as
 * a message and returns an empty string when all checks pass, repeating the reflection on every
 * call since the only state is the logger and a CommandHelper built from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;

using System.IO.SensorServices.Rfid.Client;

using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    public class CommandVerifier
    {
        private ILogger logger;
        /// <summary>
        /// Used only to turn the supplied parameters into the table that optional-parameter
        /// conditions are evaluated against.
        /// </summary>
        private CommandHelper cmdHelper;

        public CommandVerifier(ILogger logger)
        {
            this.logger = logger;
            cmdHelper = new CommandHelper(this.logger);
        }

        /// <summary>
        /// Returns an empty string when the command and its parameters pass, otherwise a message
        /// for the first failure found. Command and parameter names match case-insensitively, but
        /// commandName must not be null, because it is upper-cased for comparison.
        /// </summary>
        public String VerifyCommandParameters(string commandName, VendorSpecificInformation paramsInArray)
        {
            // A null set is treated as no parameters, so only the missing-parameter check can fail
            // for it.
            if (paramsInArray == null) paramsInArray = new VendorSpecificInformation();

            logger.Info("VerifyCommandParameters called ");
            logger.Info("Command : " + commandName);
            logger.Info("Parameters : ");
            foreach (KeyValuePair<string, object> entry in paramsInArray)
            {
                logger.Info("    Key : " + entry.Key + "  Value : " + entry.Value);
            }


            // Verify command name
            if (IsCustomCommandExist(commandName) == false)
            {
                // An empty name is rejected here unless some command is declared with an empty
                // name; the later name lookups would otherwise treat an empty name as a match for
                // the first command.
                return "'" + commandName + "' does not exist in vendor defined commands";
            }

            if (GetCustomMember(commandName) == null)
            {
                return "'" + commandName + "' does not exist in vendor defined commands";
            }


            String[] paramNames;
            String[] paramValues;

            if (paramsInArray.Count > 0)
            {
                paramNames = new String[paramsInArray.Count];
                paramValues = new String[paramsInArray.Count];
            }
            else
            {
                paramNames = new String[0];
                paramValues = new String[0];
            }

            // Names and values fill parallel arrays in enumeration order, so index i below refers
            // to the same entry in both.
            int x = 0;
            foreach (KeyValuePair<string, object> entry in paramsInArray)
            {
                paramNames[x] = entry.Key; 
                // Values are checked as text, as CommandHelper reads them; a null value is empty.
                paramValues[x] = Convert.ToString(entry.Value);
                ++x;
            }

            // Verify parameter names
            for (int i = 0; i < paramNames.Length; i++)
            {
                // For each parameter the checks run in a fixed order: unknown name, then length,
                // then type, then allowed values. The first failure ends the whole verification.
                // For example, "abc" given for an INTEGER parameter passes the length check and
                // fails on type.
                ParameterAttribute param = GetParameterAttribute(commandName, paramNames[i]);

                if (param == null)
                {
                    return "Invalid parameter '" + paramNames[i] + "'";
                }

                // Verify parameters data length
                if (IsValidParamDataLength(param.Parameter.DataType, param.Parameter.MinLength, param.Parameter.MaxLength, paramValues[i]) == false)
                {
                    return "Invalid parameter data length. Name : '" + paramNames[i] + "' Value : '" + paramValues[i] + "'";
                }

                // Verify parameters data type
                if (IsValidParamDataType(param.Parameter.DataType, paramValues[i]) == false)
                {
                    return "Invalid parameter data type. Name : '" + paramNames[i] + "' Value : '" + paramValues[i] + "'";
                }

                // Verify parameters possible values
                if (IsValidParamValue(param.Parameter.DataType, paramValues[i], param.Parameter.PossibleValues) == false)
                {
                    return "Invalid parameter value. Name : '" + paramNames[i] + "' Value : '" + paramValues[i] + "'";
                }
            }

            // Verify missing parameters
            ParameterAttribute[] custParams = GetParameterAttributes(commandName);
            // Every ParameterAttribute on the command's member is checked; one whose name is not
            // among the supplied names must be optional to pass.
            foreach (ParameterAttribute custParam in custParams)
            {

                Boolean mandatoryParamFound = false;
                foreach (string name in paramNames)
                {
                    if (custParam.Parameter.Name.ToUpper() == name.ToUpper())
                        mandatoryParamFound = true;
                }

                // The decoded table is built only when the parameter is absent, because && skips
                // the call for found parameters; it is rebuilt for each absent one.
                if (mandatoryParamFound == false && IsOptionalParameter(custParam.Parameter.Optional, custParam.Parameter.OptionalCondition, cmdHelper.DecodeCustomCommandParams(paramsInArray)) == false)
                {
                    return "Parameter '" + custParam.Parameter.Name + "' is missing";
                }
            }

            return "";
        }

        /// <summary>
        /// Returns true when an absent parameter may be left out. A non-optional parameter is
        /// always required, and an optional one with a blank condition never is. Otherwise
        /// optionalCondition is a comma-separated list of NAME=value or NAME&lt;&gt;value terms,
        /// each tested against parameters looked up by upper-cased name.
        /// </summary>
        private Boolean IsOptionalParameter(Boolean optional, String optionalCondition, Hashtable parameters)
        {
            if (optional == false)
            {
                return false;
            }

            optionalCondition = optionalCondition.Trim();

            if (optional == true && optionalCondition.Trim().Length == 0)
            {
                return true;
            }

            string[] conditions;
            string[] paramNames;
            string[] paramValues;
            string[] paramSigns;

            if (optionalCondition.Trim().Length == 0)
            {
                conditions = new string[0];
                paramNames = new string[0];
                paramValues = new string[0];
                paramSigns = new string[0];
            }
            else
            {
                conditions = optionalCondition.Split(',');
                paramNames = new String[conditions.Length];
                paramValues = new String[conditions.Length];
                paramSigns = new String[conditions.Length];
            }

            //Retrieve names and values

            for (int i = 0; i < conditions.Length; i++)
            {
                //Check for '='
                int index = conditions[i].IndexOf("=");
                // '=' is tried first. The operator is rewritten to '|' so that name and value
                // split the same way for both operators.
                paramSigns[i] = "=";

                conditions[i] = conditions[i].Replace('=', '|');

                //Check for '<>' if '=' not available
                if (index < 0)
                {
                    index = conditions[i].IndexOf("<>");
                    paramSigns[i] = "<>";
                    conditions[i] = conditions[i].Replace("<>", "|");
                }


                // Example: "MODE<>0" has no '=', becomes "MODE|0", and yields name "MODE", value
                // "0" and sign "<>". Neither name nor value is trimmed.
                paramNames[i] = conditions[i].Substring(0, conditions[i].IndexOf('|'));
                paramValues[i] = conditions[i].Substring(conditions[i].IndexOf('|') + 1);
            }

            // Set when a term is contradicted by the supplied values, which makes the parameter
            // required.
            Boolean conditionPassed = false;

            //Verify names and values

            for (int i = 0; i < paramNames.Length; i++)
            {
                // A term whose parameter was not supplied neither holds nor fails, so it leaves
                // the parameter optional.
                if (parameters.ContainsKey(paramNames[i].ToUpper()))
                {
                    string value = (string)parameters[paramNames[i].ToUpper()];

                    if (paramSigns[i] == "=")
                    {
                        // Values compare as ordinal, case-sensitive strings. Example: with
                        // "MODE=1", MODE supplied as "1" keeps the parameter optional, while "2"
                        // makes it required.
                        if (value != paramValues[i])
                        {
                            conditionPassed = true;
                        }
                    }
                    else if (paramSigns[i] == "<>")
                    {
                        if (value == paramValues[i])
                        {
                            conditionPassed = true;
                        }
                    }
                }

                if (conditionPassed == true)
                {
                    break;
                }
            }

            // True only if no term about a supplied parameter was contradicted.
            return !conditionPassed;
        }

        /// <summary>
        /// A minLength or maxLength of zero or less means no bound on that side.
        /// </summary>
        private Boolean IsValidParamDataLength(String dataType, int minLength, int maxLength, string value)
        {
            if (dataType.ToUpper() == "INTEGER" ||
               dataType.ToUpper() == "LONG")
            {
                // 19 characters fits the digits of Int64.MaxValue; a leading sign counts toward
                // this limit.
                if (value.Length > 19)
                {
                    return false;
                }
            }

            if (minLength > 0 && value.Length < minLength)
            {
                return false;
            }

            if (maxLength > 0 && value.Length > maxLength)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Type names match case-insensitively. Any type other than STRING, INTEGER or LONG fails,
        /// so a parameter declared with another type can never pass verification.
        /// </summary>
        private Boolean IsValidParamDataType(String dataType, string value)
        {
            if (dataType.ToUpper() == "STRING")
            {
                return true;
            }
            if (dataType.ToUpper() == "INTEGER" ||
               dataType.ToUpper() == "LONG")
            {
                long valueLong = 0;

                // Int64.TryParse here uses the current culture and accepts surrounding whitespace
                // and a leading sign.
                if (Int64.TryParse(value, out valueLong))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when value is allowed by possibleValues, and a blank list allows anything.
        /// The type check is repeated so that long.Parse of value below only sees text that parses.
        /// </summary>
        private Boolean IsValidParamValue(String dataType, string value, string possibleValues)
        {
            logger.Info("IsValidParamValue called");

            if (IsValidParamDataType(dataType, value) == false)
            {
                return false;
            }

            if (dataType.ToUpper() == "STRING")
            {
                if (possibleValues.Trim().Length == 0) return true;

                string[] values = possibleValues.Split(',');

                // String values must equal a list entry exactly: matching is case-sensitive and
                // entries are not trimmed, so in "ON, OFF" the second entry is " OFF".
                foreach (string val in values)
                {
                    if (val == value) return true;
                }
            }
            else if (dataType.ToUpper() == "INTEGER" ||
                   dataType.ToUpper() == "LONG")
            {

                if (possibleValues.Trim().Length == 0) return true;

                // A '-' after the first character in PossibleValues is read as an inclusive
                // "min-max" range, so the minimum may be negative. For "1-10", the values 1 and 10
                // pass and 11 fails.
                int rangeDash = possibleValues.IndexOf('-', 1);
                // Example: "-5--1" finds the dash at index 2, giving min -5 and max -1.
                if (rangeDash >= 0)
                {

                    long maxValue = 0;
                    long minValue = 0;

                    minValue = long.Parse(possibleValues.Substring(0, rangeDash));
                    maxValue = long.Parse(possibleValues.Substring(rangeDash + 1));

                    logger.Info("Max value : " + maxValue);
                    logger.Info("Min value : " + minValue);


                    long valueLong = long.Parse(value);

                    if (valueLong <= maxValue && valueLong >= minValue)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    // A list of one or more comma-separated values.
                    long valueLong = long.Parse(value);

                    String[] values = possibleValues.Split(',');
                    foreach (string val in values)
                    {
                        // long.Parse accepts surrounding whitespace, so a numeric list written as
                        // "1, 2, 3" still matches 2.
                        long tmpLong = long.Parse(val);

                        if (valueLong == tmpLong)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            // Reached by a string value with no matching entry, or by a data type outside the
            // three handled.
            return false;
        }

        /// <summary>
        /// Finds the command's member first, then returns its attribute whose name matches
        /// case-insensitively. An empty name returns the first CustomCommandAttribute of the first
        /// command member, which lets GetCommandHelp treat an empty request as valid.
        /// </summary>
        private CustomCommandAttribute GetCustomCommandAttribute(String commandName)
        {
            MemberInfo member = GetCustomMember(commandName);

            if (member == null)
            {
                return null;
            }

            if (Attribute.IsDefined(member, typeof(CustomCommandAttribute)))
            {
                foreach (Attribute attr in Attribute.GetCustomAttributes(member, typeof(CustomCommandAttribute)))
                {
                    if (commandName.Length == 0 || ((CustomCommandAttribute)attr).Command.Name.ToUpper() == commandName.ToUpper())
                    {
                        return (CustomCommandAttribute)attr;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up one declared parameter of a command by case-insensitive name, returning null
        /// when either the command or the parameter is unknown.
        /// </summary>
        private ParameterAttribute GetParameterAttribute(String commandName, String paramName)
        {
            MemberInfo member = GetCustomMember(commandName);

            if (member == null)
            {
                return null;
            }

            foreach (Attribute attr in Attribute.GetCustomAttributes(member, typeof(ParameterAttribute)))
            {
                if (((ParameterAttribute)attr).Parameter.Name.ToUpper() == paramName.ToUpper())
                {
                    return (ParameterAttribute)attr;
                }
            }

            return null;
        }

        private ParameterAttribute[] GetParameterAttributes(String commandName)
        {
            MemberInfo member = GetCustomMember(commandName);

            if (member == null)
            {
                return null;
            }

            // Returns every parameter declared on the command's member. The missing-parameter
            // check iterates this array, so an unknown command, for which null is returned, has to
            // be rejected before it is called.
            ParameterAttribute[] parameterAttrbs = (ParameterAttribute[])member.GetCustomAttributes(typeof(ParameterAttribute), false);
            return parameterAttrbs;
        }

        /// <summary>
        /// Unlike GetCustomMember, an empty name matches only a command actually declared with an
        /// empty name.
        /// </summary>
        private Boolean IsCustomCommandExist(String commandName)
        {
            Type type = typeof(CommandConstants);
            MemberInfo[] miMembers = type.GetMembers();

            foreach (MemberInfo member in miMembers)
            {
                if (Attribute.IsDefined(member, typeof(CustomCommandAttribute)))
                {
                    foreach (Attribute attr in Attribute.GetCustomAttributes(member, typeof(CustomCommandAttribute)))
                    {
                        CustomCommandAttribute ccAttr = (CustomCommandAttribute)attr;
                        if (ccAttr.Command.Name.ToUpper() == commandName.ToUpper())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Scans the public members of CommandConstants in reflection order and returns the first
        /// member carrying a CustomCommandAttribute with the given name, ignoring case. An empty
        /// name matches the first such member.
        /// </summary>
        private MemberInfo GetCustomMember(String commandName)
        {
            Type type = typeof(CommandConstants);
            MemberInfo[] miMembers = type.GetMembers();
            foreach (MemberInfo member in miMembers)
            {
                if (Attribute.IsDefined(member, typeof(CustomCommandAttribute)))
                {
                    foreach (Attribute attr in Attribute.GetCustomAttributes(member, typeof(CustomCommandAttribute)))
                    {
                        if (commandName.Length == 0 || ((CustomCommandAttribute)attr).Command.Name.ToUpper() == commandName.ToUpper())
                        {
                            return member;
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Builds help text for one command, or for every command when requestedCmdHelp is null or
        /// empty. An unknown name yields "No help available".
        /// </summary>
        public string GetCommandHelp(string requestedCmdHelp)
        {
            if (requestedCmdHelp == null) requestedCmdHelp = "";

            logger.Info("GetCommandHelp called " + requestedCmdHelp);

            Type type = typeof(CommandConstants);

            MemberInfo[] miMembers = type.GetMembers();

            logger.Info("No of members : " + miMembers.Length);

            string help = "";

            foreach (MemberInfo member in miMembers)
            {
                logger.Info("Member name : " + member.Name);

                // This test does not depend on member: it gives the same result on every iteration
                // and suppresses all output when the requested name is unknown.
                if (GetCustomCommandAttribute(requestedCmdHelp) != null)
                {
                    if (Attribute.IsDefined(member, typeof(CustomCommandAttribute)))
                    {
                        logger.Info("Custom attribute defined");
                    }
                    else
                    {
                        logger.Info("No custom attribute defined");
                    }

                    if (Attribute.IsDefined(member, typeof(CustomCommandAttribute)))
                    {
                        string cmdName = "";
                        string cmdDescr = "";
                        string cmdParams = "";
                        string cmdParamsDetail = "";
                        bool cmdValid = true;

                        // A member whose CustomCommandAttribute has a different name is dropped
                        // through cmdValid, so only the requested command, or every command, is
                        // written.
                        foreach (Attribute attr in Attribute.GetCustomAttributes(member))
                        {
                            if (attr.GetType() == typeof(CustomCommandAttribute))
                            {
                                if (requestedCmdHelp.Length == 0 || ((CustomCommandAttribute)attr).Command.Name.ToUpper() == requestedCmdHelp.ToUpper())
                                {
                                    cmdName += ((CustomCommandAttribute)attr).Command.Name;
                                    cmdDescr = ((CustomCommandAttribute)attr).Command.Description;
                                }
                                else
                                {
                                    cmdValid = false;
                                    break;
                                }
                            }
                            else if (attr.GetType() == typeof(ParameterAttribute))
                            {
                                // Parameters appear in attribute enumeration order. For a command
                                // X with an INTEGER parameter Level, the syntax line reads
                                // "X(INTEGER Level)".
                                if (cmdParams.Trim().Length != 0) cmdParams += ", ";
                                cmdParams += ((ParameterAttribute)attr).Parameter.DataType;
                                cmdParams = cmdParams + " " + ((ParameterAttribute)attr).Parameter.Name;

                                cmdParamsDetail += "\n\tName            : " + ((ParameterAttribute)attr).Parameter.Name + "\n";
                                cmdParamsDetail += "\tDescription     : " + ((ParameterAttribute)attr).Parameter.Description + "\n";
                                cmdParamsDetail += "\tData Type       : " + ((ParameterAttribute)attr).Parameter.DataType + "\n";
                                cmdParamsDetail += "\tPossible Vlaues : " + ((ParameterAttribute)attr).Parameter.PossibleValues + "\n";

                            }
                        }

                        if (cmdValid)
                        {
                            help += "Syntax      : " + cmdName + "(" + cmdParams + ")\n";
                            help += "Method Name : " + cmdName + "\n";
                            help += "Description : " + cmdDescr + "\n";
                            // A command without parameters shows NA instead of a detail block.
                            help += "Parameters  : " + (cmdParamsDetail == "" ? "NA\n\n" : "\n" + cmdParamsDetail + "\n\n");
                        }
                    }
                }
            }

            if (help == "")
            {
                help = "No help available";
            }

            logger.Info("Help command : " + help);
            return help;
        }

        /// <summary>
        /// Returns list of commands.
        /// </summary>
        /// <returns>Returns commands in a hashtable</returns>
        public Hashtable GetCommandList()
        {
            logger.Info("GetCommandList called ");

            // Maps each command name to its description.
            Hashtable ht = new Hashtable();

            Type type = typeof(CommandConstants);

            MemberInfo[] miMembers = type.GetMembers();
            logger.Info("No of members : " + miMembers.Length);

            foreach (MemberInfo member in miMembers)
            {
                logger.Info("Member name : " + member.Name);

                foreach (Attribute attr in Attribute.GetCustomAttributes(member))
                {
                    if (attr.GetType() == typeof(CustomCommandAttribute))
                    {
                        // Hashtable.Add throws ArgumentException if two commands share a name with
                        // identical case, since keys compare case-sensitively by default.
                        ht.Add(((CustomCommandAttribute)attr).Command.Name, ((CustomCommandAttribute)attr).Command.Description);
                    }
                }
            }

            logger.Info("Command list count : " + ht.Count);

            return ht;
        }
    }
}
