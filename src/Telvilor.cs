/*
 * Drives a serial-connected device whose models, function codes and command pieces are described
 * by XML files in the working directory. The constructor pairs every model number with its file,
 * and setting TelvilorModel loads that file into xdocTelvilor, which every command builder then
 * reads, so no device operation works until a model is chosen. Each device operation builds an
 * ASCII line of "Y", a set or get code, a function code and an optional parameter, separated by
 * spaces and ended by a carriage return. It hands that line to sendSetCmd or sendGetCmd, which
 * open the port, exchange one command and close it again. SaveSettings reads every supported
 * function into an XML file, and LoadSettings writes such a file back and then replays the model's
 * after-load commands.
 */
namespace PrisaNix
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Holds one serial port and one selected model description; all members read the same
    /// xdocTelvilor, so changing TelvilorModel changes what every later command sends.
    /// </summary>
    public class Telvilor
    {
        /// <summary>
        /// Model numbers from all XML files, each file's models sorted and appended file by file;
        /// position i pairs with modelToFileMap[i].
        /// </summary>
        private List<string> supportedModels = new List<string>();
        /// <summary>
        /// Names of the selected model's Function elements, refilled in place on each model change,
        /// so a reference taken from SupportedFunctions stays current.
        /// </summary>
        private List<string> supportedFunctions = new List<string>();
        /// <summary>
        /// Full path of the file that declared the supportedModels entry at the same index; a path
        /// repeats once for each model it lists.
        /// </summary>
        private List<string> modelToFileMap = new List<string>();
        private Dictionary<string, XElement> Functions = new Dictionary<string, XElement>();
        /// <summary>
        /// Configured once in the constructor but opened and closed around every single command, so
        /// PortName can be changed between calls.
        /// </summary>
        SerialPort spTelvilor = new SerialPort();
        /// <summary>
        /// Root element of the selected model's file, reloaded from disk on each successful
        /// TelvilorModel assignment rather than kept per model.
        /// </summary>
        XElement xdocTelvilor;
        private string telvilorModel;
        /// <summary>
        /// Milliseconds applied to the port; SendFactoryReset also divides its timeout by this
        /// value to count ping attempts.
        /// </summary>
        private const int ReadTimeout = 5000;
        private const int WriteTimeout = 5000;
        /// <summary>
        /// Text of each InputSelectorCmd Button in document order, so index i lines up with entry i
        /// of GetInputSelectorValues and with the buttonIdx of SetInputSelectorValue.
        /// </summary>
        private List<string> inputSelectorText = new List<string>();

        /// <summary>
        /// Writes a command that expects no parsed reply and returns true once the write completes.
        /// Only TimeoutException is caught and turned into false; any other error from Open or
        /// Write propagates, with the finally block still closing the port.
        /// </summary>
        bool sendSetCmd(string command)
        {
            bool success = false;

            try
            {
                spTelvilor.Open();

                spTelvilor.Write(command.ToCharArray(), 0, command.Length);
                // Discards only the reply bytes already buffered at this instant; it does not wait
                // for more to arrive.
                while (spTelvilor.BytesToRead > 0)
                {
                    spTelvilor.ReadByte();
                }

                success = true;
            }
            catch (TimeoutException)
            {
            }
            finally
            {
                spTelvilor.Close();
            }
            return success;
        }

        /// <summary>
        /// Sends a query and returns, through response, the last whitespace-separated token of the
        /// second reply line. success starts true and is cleared only by a timeout on the write or
        /// on either ReadLine; other exceptions propagate after the port is closed.
        /// </summary>
        bool sendGetCmd(string command, out string response)
        {
            response = "";
            string responseline = "";
            bool success = true;

            try
            {
                spTelvilor.Open();

                spTelvilor.Write(command.ToCharArray(), 0, command.Length);
                // ReadLine waits up to ReadTimeout for a line ended by the port's NewLine, a line
                // feed by default; the first line is read and discarded, and only the second is
                // parsed.
                responseline = spTelvilor.ReadLine();
                responseline = spTelvilor.ReadLine();
                while (spTelvilor.BytesToRead > 0)
                {
                    spTelvilor.ReadByte();
                }

                // Split() with no arguments splits on any whitespace, so a line "Y 1 42 7" yields
                // the tokens Y, 1, 42 and 7, and response ends as "7".
                string[] words = responseline.Split();
                foreach (string word in words)
                {
                    // An empty token, from a leading space or two adjacent separators, stops the
                    // scan: " 7" leaves response as "" and "Y  7" leaves it as "Y". A trailing
                    // carriage return kept by ReadLine makes a final empty token, which just ends
                    // the scan after the value.
                    if (word.Length <= 0)
                        break;

                    response = word;
                }            
            }
            catch (TimeoutException)
            {
                success = false;
            }
            finally
            {
                spTelvilor.Close();
            }

            return success;
        }

        /// <summary>
        /// Rebuilds supportedFunctions from the Name of each top-level Function element of the
        /// selected file, in document order; a Function without a Name throws
        /// NullReferenceException.
        /// </summary>
        void getFunctions()
        {
            var functions = from c in xdocTelvilor.Elements("Function") select c;
            supportedFunctions.Clear();
            foreach (var function in functions)
            {                
                supportedFunctions.Add(function.Element("Name").Value);
            }
        }

        /// <summary>
        /// Collects the Text of every Button under every InputSelectorCmd element, in document
        /// order, into the same list instance that InputSelectorText returns.
        /// </summary>
        void getInputSelectorText()
        {
            var buttons = (from e in xdocTelvilor.Elements("InputSelectorCmd") select e)
                         .Elements("Button");

            inputSelectorText.Clear();
            foreach (var button in buttons)
            {
                inputSelectorText.Add(button.Element("Text").Value);
            }
        }

        /// <summary>
        /// Sets 9600 baud, 8 data bits, no parity, one stop bit and the 5000 ms timeouts once, then
        /// indexes every *.xml file in the current working directory. Every such file is loaded, so
        /// a malformed XML file there makes the constructor throw, while a file without
        /// SupportedModels adds no models.
        /// </summary>
        public Telvilor()
        {            
            // Setup one time items related to serial port
            spTelvilor.BaudRate = 9600;            
            spTelvilor.StopBits = StopBits.One;            
            spTelvilor.Parity = Parity.None;
            spTelvilor.DataBits = 8;
            spTelvilor.ReadTimeout = ReadTimeout;
            spTelvilor.WriteTimeout = WriteTimeout;

            // Loads all support device types...
            DirectoryInfo di = new DirectoryInfo(Directory.GetCurrentDirectory());            
            FileInfo[] Files = di.GetFiles("*.xml");
            foreach (FileInfo fi in Files)
            {
                XElement xdoc = XElement.Load(fi.FullName);
                var supportedModelTree = from e in xdoc.Elements("SupportedModels") select e;

                // Models are sorted as text within one file only, so "10" comes before "9"; the
                // combined list keeps file enumeration order and is not sorted as a whole.
                var models = supportedModelTree.Elements("ModelNumber")
                        .OrderBy(model => model.Value)
                        .Select(model => model.Value);

                // Each model adds one entry to both lists, keeping them the same length; a model
                // listed in two files appears twice, and lookups by IndexOf land on the first.
                foreach (var model in models)
                {
                    supportedModels.Add(model);
                    modelToFileMap.Add(fi.FullName);
                }
            }
        }

        /// <summary>
        /// Returns the live list, which is cleared and refilled whenever a model is selected.
        /// </summary>
        public List<string> SupportedFunctions
        {
            get { return supportedFunctions; }
        }

        /// <summary>
        /// Same live-list behaviour as SupportedFunctions; it is empty until a model is selected.
        /// </summary>
        public List<string> InputSelectorText
        {
            get { return inputSelectorText; }
        }

        /// <summary>
        /// Only stores the name; the port is opened with it at the next command.
        /// </summary>
        public string SerialPort
        {
            get { return spTelvilor.PortName; }
            set { spTelvilor.PortName = value; }
        }
        public string TelvilorModel 
        { 
            get { return telvilorModel; }
            // An unknown value is ignored and leaves the previous model, file and lists in place.
            // A match reloads that model's file and rebuilds SupportedFunctions and
            // InputSelectorText.
            set 
            {
                foreach (var model in supportedModels)
                {
                    if (value == model)
                    {
                        telvilorModel = value;
                        // IndexOf returns the first occurrence, which is the entry the loop just
                        // matched, because the loop also stops at the first match.
                        int idx = supportedModels.IndexOf(model);
                        // This guard never fires, because both lists always grow together in the
                        // constructor. If it did, telvilorModel would be set without its file
                        // being loaded.
                        if (idx >= this.modelToFileMap.Count)
                        {
                            break;
                        }

                        //Load Proper Support File
                        xdocTelvilor = XElement.Load(this.modelToFileMap[idx]);
                        // Both lists must be rebuilt after xdocTelvilor is replaced, because they
                        // hold copied text, not live views of the XML.
                        this.getFunctions();
                        this.getInputSelectorText();
                        break;
                    }
                }
            }
        }

        public string TelvilorXmlFile
        {
            // Returns the file path of the selected model, or "" when no model has been selected.
            get 
            {
                string configFile = "";
                foreach (var model in supportedModels)
                {
                    if (telvilorModel == model)
                    {
                        int idx = supportedModels.IndexOf(model);
                        if (idx >= modelToFileMap.Count)
                        {
                            break;
                        }
                        configFile = modelToFileMap[idx];
                        break;
                    }
                }
                return configFile; 
            }
            // Every model whose entry has exactly this full path, compared case-sensitively, is
            // assigned in turn, so the file is reloaded once per model and the last model in that
            // file's sorted order stays selected. For a file listing B and A the list holds A then
            // B, and B wins. A path not in the map changes nothing.
            set
            {
                int modelFileSize = modelToFileMap.Count();
                for (int i = 0; i < modelFileSize; i++)
                {
                    if (modelToFileMap[i] == value)
                    {
                        if (i < supportedModels.Count())
                            TelvilorModel = supportedModels[i];
                    }
                }
            }
        }

        /// <summary>
        /// Lists every model from every file, duplicates included; assigning one of these strings
        /// to TelvilorModel, or its file path to TelvilorXmlFile, selects a model.
        /// </summary>
        public List<string> SupportedModels
        {
            get { return supportedModels; }
        }

        /// <summary>
        /// Reads the Timeout of the first FactoryResetCmd, a number of seconds as SendFactoryReset
        /// uses it, and returns 0 when there is no such element.
        /// </summary>
        public int FactoryResetTimeout
        {
            get
            {
                int ReturnValue = 0;
                var factoryresets = from c in xdocTelvilor.Elements("FactoryResetCmd")
                                    select c;

                foreach (var factoryreset in factoryresets)
                {
                    // Convert.ToInt16 throws on a value that is not a number or is beyond 32767.
                    // Before a model is selected, xdocTelvilor is null and every XML-reading
                    // member here throws.
                    ReturnValue = Convert.ToInt16(factoryreset.Element("Timeout").Value);
                    break;
                }
                return ReturnValue;
            }
        }

        /// <summary>
        /// Like each output-position getter below, returns the named child of the first
        /// SetOutputPositionCmd as text, "" when that element is absent, and throws
        /// NullReferenceException when the element exists but the child does not.
        /// </summary>
        public string DefaultHS
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var defaultHS = setoutputpos.Element("DefaultHS");
                    ReturnVal = defaultHS.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }
        public string DefaultVS
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var defaultVS = setoutputpos.Element("DefaultVS");
                    ReturnVal = defaultVS.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }
        /// <summary>
        /// The limits are returned as raw text with no numeric parsing, so a caller comparing MaxHS
        /// with MinHS must convert them itself.
        /// </summary>
        public string MaxHS
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var maxHS = setoutputpos.Element("MaxHS");
                    ReturnVal = maxHS.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }
        public string MinHS
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var minHS = setoutputpos.Element("MinHS");
                    ReturnVal = minHS.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }
        public string MaxVS
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var maxVS = setoutputpos.Element("MaxVS");
                    ReturnVal = maxVS.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }
        public string MinVS
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var minVS = setoutputpos.Element("MinVS");
                    ReturnVal = minVS.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }
        public string MaxHZ
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var maxHZ = setoutputpos.Element("MaxHZ");
                    ReturnVal = maxHZ.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }
        public string MaxVZ
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var maxVZ = setoutputpos.Element("MaxVZ");
                    ReturnVal = maxVZ.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }
        public string MinHZ
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var minHZ = setoutputpos.Element("MinHZ");
                    ReturnVal = minHZ.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }
        public string MinVZ
        {
            get
            {
                string ReturnVal = "";
                var setoutputpositions = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                         select c;

                foreach (var setoutputpos in setoutputpositions)
                {
                    var minVZ = setoutputpos.Element("MinVZ");
                    ReturnVal = minVZ.Value.ToString();
                    break;
                }
                return ReturnVal;
            }
        }

        /// <summary>
        /// Reads one function's current value from the device, using the function's GetValue and
        /// its Value (the function code) from the selected file; a function with no GetValue
        /// returns false without touching the port. For enumerated functions the reply is turned
        /// into the zero-based position of the matching Parameter, which is what SaveSettings
        /// stores and SetTelvilorParameter accepts.
        /// </summary>
        public bool GetTelvilorParameter(string FunctionName, out string paramVal)
        {

            string control_type_code = "";
            string control_param_get = "Y ";
            string response = "";
            XElement xelControlList = null;
            bool success = false;

            paramVal = "";
            //Use the Funcion name to look up the values;
            GetControlTypeValues(FunctionName, out control_type_code, out control_param_get);
            if (control_param_get.Length > 0)
            {
                var controls = from c in xdocTelvilor.Elements("Function")
                               where c.Element("Name").Value.Equals(FunctionName)
                               select c;

                foreach (var control in controls)
                {
                    xelControlList = control;
                    control_type_code = xelControlList.Element("Value").Value;
                    break;
                }
                if (control_type_code.Length >= 0)
                {
                    // With get code "1" and function code "42" the command is "Y 1 42 " plus a
                    // carriage return; this assignment discards the "Y " set at the top.
                    control_param_get = "Y" + " " + control_param_get +  " " + control_type_code +  " ";

                    control_param_get = control_param_get + (char)13;

                    // always a get cmd
                    success = sendGetCmd(control_param_get, out response);

                    //Check to see if we need to do and enumeration
                    var paramDesc = from p in xelControlList.Descendants("Parameter")
                                    select p;
                    // More than one Parameter descendant marks an enumeration. With Parameter
                    // Values "0", "5" and "9" and a reply of "9", paramVal becomes "2"; a reply
                    // matching none leaves paramVal as "", which SaveSettings skips.
                    if (paramDesc.Count() > 1)
                    {
                        short paramNum = 0;
                        foreach (var desc in paramDesc)
                        {
                            if (response == desc.Element("Value").Value)
                            {
                                paramVal = paramNum.ToString();
                                break;
                            }
                            paramNum++;
                        }
                    }
                    else  //Not an enumerated case... Just a general number;
                    {
                        // A single or absent Parameter passes the reply through unchanged.
                        paramVal = response;
                    }
                }//Set and Get control type_codes exist
            }
            return success;
        }

        /// <summary>
        /// Writes one function's value; a function with no SetValue returns false without sending.
        /// ParameterValueStr is an enumeration index for enumerated functions and a literal value
        /// otherwise, and an empty string sends the command with no parameter.
        /// </summary>
        public bool SetTelvilorParameter(string FunctionName, string ParameterValueStr)
        {
            //we run through our XDOC to search for the appropriate values;
            string control_type_code = "";
            string control_set_value;
            string control_get_value;
            string control_param_set = "Y ";
            bool success = false;
            XElement xelControlList = null;

            //Use the Funcion name to look up the values;
            GetControlTypeValues(FunctionName, out control_set_value, out control_get_value);
            if (control_set_value.Length > 0)
            {
                var controls = from c in xdocTelvilor.Elements("Function")
                               where c.Element("Name").Value.Equals(FunctionName)
                               select c;

                foreach (var control in controls)
                {
                    xelControlList = control;
                    control_type_code = xelControlList.Element("Value").Value;
                    break;
                }

                if (control_type_code.Length >= 0)
                {

                    // With set code "0" and function code "42" this gives "Y 0 42"; any parameter
                    // follows after one more space.
                    control_param_set = control_param_set + control_set_value + " " + control_type_code;

                    if (ParameterValueStr.Length > 0)
                    {
                        //check to see if the parameter is enumerated or simple increment
                        short paramVal = Convert.ToInt16(ParameterValueStr);
                        var paramDesc = from p in xelControlList.Descendants("Parameter")
                                        select p;
                        if (paramDesc.Count() > 1)
                        {
                            short paramNum = 0;
                            foreach (var desc in paramDesc)
                            {
                                // paramNum is compared before it is incremented, so index 0
                                // selects the first Parameter. With Values "0", "5" and "9", index
                                // 2 appends " 9 ", while an index outside the range appends
                                // nothing and the command ends right after the function code.
                                if (paramVal == paramNum++)
                                {
                                    control_param_set = control_param_set + " " + desc.Element("Value").Value + " ";
                                }
                            }
                        }
                        else
                        {
                            // Non-enumerated values are sent as the caller's original text, not
                            // the converted number, so "007" goes out as "007".
                            control_param_set = control_param_set + " " + ParameterValueStr + " ";
                        }

                    }//Parameter Value greater than zero;
                    else
                    {
                        control_param_set = control_param_set + " ";
                    }


                    control_param_set = control_param_set + (char)13;

                    // always a set cmd
                    success = sendSetCmd(control_param_set);
                }//Function had a control code;
            }
            return success;
        }

        /// <summary>
        /// Sends the model's factory-reset command, then polls with the ping command until the
        /// device answers or the reset timeout runs out. The result is that of the last ping tried,
        /// or of the reset write when no ping is attempted.
        /// </summary>
        public bool SendFactoryReset()
        {
            bool retFlag = false;
            string factoryResetCommand = "Y ";
            int timeout = 0;
            string pingCommand = "Y ";
            string cmdresponse = "";
            var factoryresets = from c in xdocTelvilor.Elements("FactoryResetCmd")
                                select c;

            foreach (var factoryreset in factoryresets)
            {
                factoryResetCommand = factoryResetCommand + factoryreset.Element("SetValue").Value + " ";
                factoryResetCommand = factoryResetCommand + factoryreset.Element("FunctionValue").Value + " ";
                if (factoryreset.Element("ParameterValue") != null)
                {
                    factoryResetCommand = factoryResetCommand + factoryreset.Element("ParameterValue").Value + " ";
                }
                // Timeout is read in seconds and held in milliseconds, so 30 becomes 30000.
                timeout = Convert.ToInt16(factoryreset.Element("Timeout").Value) * 1000;

                factoryResetCommand = factoryResetCommand + (char)13;
                break;
            }
            // With no FactoryResetCmd element the bare "Y " is still sent, with no carriage
            // return, and timeout stays 0.
            retFlag = sendSetCmd(factoryResetCommand);
            var pingcmds = from c in xdocTelvilor.Elements("PingCmd")
                           select c;

            foreach (var pingcmd in pingcmds)
            {
                pingCommand = pingCommand + pingcmd.Element("GetValue").Value + " ";
                pingCommand = pingCommand + pingcmd.Element("FunctionValue").Value + " ";
                pingCommand = pingCommand + (char)13;
                break;
            }
            // The number of attempts is timeout divided by ReadTimeout in integer division: 30000
            // / 5000 gives 6 pings, each waiting up to ReadTimeout for a reply line, and any
            // timeout under 5 seconds gives none.
            for (int i = 0; i < timeout / ReadTimeout; i++)
            {
                // Any completed exchange ends the wait; the content of the reply is not checked.
                if ((retFlag = sendGetCmd(pingCommand, out cmdresponse)) == true)
                {
                    break;
                }
            }

            return retFlag;
        }

        /// <summary>
        /// Uses only the first ResetToVGACmd. The refresh-rate command is sent only after the
        /// resolution command succeeds and only when OutputRefreshRateCmd exists, and the result is
        /// that of the last send; with no ResetToVGACmd nothing is sent and false is returned.
        /// </summary>
        public bool SendResetToVGA()
        {
            string resetResolutionCommand = "Y ";
            string resetRefreshRateCommand = "Y ";
            bool retVal = false;
            var resetToVGAs = from c in xdocTelvilor.Elements("ResetToVGACmd")
                              select c;

            foreach (var resetToVGA in resetToVGAs)
            {
                var OutputResCmd = resetToVGA.Element("OutputResolutionCmd");
                resetResolutionCommand = resetResolutionCommand + OutputResCmd.Element("SetValue").Value + " ";
                resetResolutionCommand = resetResolutionCommand + OutputResCmd.Element("FunctionValue").Value + " ";
                resetResolutionCommand = resetResolutionCommand + OutputResCmd.Element("ParameterValue").Value + " ";

                resetResolutionCommand = resetResolutionCommand + (char)13;
                if (((retVal = sendSetCmd(resetResolutionCommand)) == true) && (resetToVGA.Element("OutputRefreshRateCmd") != null))
                {
                    var OutputRefRateCmd = resetToVGA.Element("OutputRefreshRateCmd");
                    resetRefreshRateCommand = resetRefreshRateCommand + OutputRefRateCmd.Element("SetValue").Value + " ";
                    resetRefreshRateCommand = resetRefreshRateCommand + OutputRefRateCmd.Element("FunctionValue").Value + " ";
                    resetRefreshRateCommand = resetRefreshRateCommand + OutputRefRateCmd.Element("ParameterValue").Value + " ";
                    resetRefreshRateCommand = resetRefreshRateCommand + (char)13;

                    retVal = sendSetCmd(resetRefreshRateCommand);
                }
                break;
            }
            return retVal;
        }

        /// <summary>
        /// Sends hStart as given, leaving limits such as MinHS and MaxHS to the caller, then saves
        /// the output mode only when the write succeeded, so a successful write returns the save's
        /// result. With no SetOutputPositionCmd nothing is sent and false is returned.
        /// </summary>
        public bool SetHorizontalStart(string hStart)
        {
            string setCmd = "Y ";
            bool retVal = false;
            var setHStarts = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                             select c;

            foreach (var setHStart in setHStarts)
            {
                var OutputHorizontalStartCmd = setHStart.Element("OutputHorizontalStartCmd");
                setCmd = setCmd + OutputHorizontalStartCmd.Element("SetValue").Value + " ";
                setCmd = setCmd + OutputHorizontalStartCmd.Element("FunctionValue").Value + " ";
                setCmd = setCmd + hStart + " ";

                setCmd = setCmd + (char)(13);
                retVal = sendSetCmd(setCmd);
                break;
            }
            if (retVal)
            {
                // SaveOutputMode returns true without sending when the file has no OutModeSaveCmd.
                retVal = SaveOutputMode();
            }
            return retVal;
        }

        /// <summary>
        /// Queries OutputHorizontalStartCmd and returns the parsed reply token through hStart; a
        /// timeout leaves hStart empty.
        /// </summary>
        public bool GetHorizontalStart(out string hStart)
        {
            string getCmd = "Y ";
            hStart = "";
            bool retVal = false;
            var hStarts = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                          select c;

            foreach (var setHStart in hStarts)
            {
                var OutputHorizontalStartCmd = setHStart.Element("OutputHorizontalStartCmd");
                getCmd = getCmd + OutputHorizontalStartCmd.Element("GetValue").Value + " ";
                getCmd = getCmd + OutputHorizontalStartCmd.Element("FunctionValue").Value + " ";

                getCmd = getCmd + (char)(13);
                retVal = sendGetCmd(getCmd, out hStart);
                break;
            }
            return retVal;
        }

        /// <summary>
        /// Same query pattern as GetHorizontalStart, using OutputVerticalStartCmd.
        /// </summary>
        public bool GetVerticalStart(out string vStart)
        {
            string getCmd = "Y ";
            vStart = "";
            bool retVal = false;
            var vStarts = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                          select c;

            foreach (var setVStart in vStarts)
            {
                var OutputVerticalStartCmd = setVStart.Element("OutputVerticalStartCmd");
                getCmd = getCmd + OutputVerticalStartCmd.Element("GetValue").Value + " ";
                getCmd = getCmd + OutputVerticalStartCmd.Element("FunctionValue").Value + " ";

                getCmd = getCmd + (char)(13);
                retVal = sendGetCmd(getCmd, out vStart);
                break;
            }
            return retVal;
        }

        /// <summary>
        /// Same send-then-save sequence as SetHorizontalStart, for the vertical start.
        /// </summary>
        public bool SetVerticalStart(string vStart)
        {
            string setCmd = "Y ";
            bool retVal = false;
            var setVStarts = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                             select c;

            foreach (var setVStart in setVStarts)
            {
                var OutputVerticalStartCmd = setVStart.Element("OutputVerticalStartCmd");
                setCmd = setCmd + OutputVerticalStartCmd.Element("SetValue").Value + " ";
                setCmd = setCmd + OutputVerticalStartCmd.Element("FunctionValue").Value + " ";
                setCmd = setCmd + vStart + " ";

                setCmd = setCmd + (char)(13);
                retVal = sendSetCmd(setCmd);
                break;
            }
            if (retVal)
            {
                retVal = SaveOutputMode();
            }
            return retVal;
        }

        /// <summary>
        /// Switches the output aspect ratio to its custom value first and sends the zoom only if
        /// that succeeds. Because SetCustOutputAspectRatio returns false when the file has no
        /// OutputAspectRatioCmd, zoom is never sent for such models. No SaveOutputMode follows,
        /// unlike the start setters.
        /// </summary>
        public bool SetHorizZoom(string horizZoom)
        {
            string setCmd = "Y ";
            bool retVal = false;
            retVal = SetCustOutputAspectRatio();
            if (retVal)
            {
                var setHorizZooms = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                    select c;

                foreach (var setHorizZoom in setHorizZooms)
                {
                    var OutputHorizZoom = setHorizZoom.Element("HorizZoomCmd");
                    setCmd = setCmd + OutputHorizZoom.Element("SetValue").Value + " ";
                    setCmd = setCmd + OutputHorizZoom.Element("FunctionValue").Value + " ";
                    setCmd = setCmd + horizZoom + " ";

                    setCmd = setCmd + (char)(13);
                    retVal = sendSetCmd(setCmd);
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same query pattern as the start getters, using HorizZoomCmd.
        /// </summary>
        public bool GetHorizZoom(out string horizZoom)
        {
            string getCmd = "Y ";
            horizZoom = "";
            bool retVal = false;
            var getHorizZooms = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                select c;

            foreach (var getHorizZoom in getHorizZooms)
            {
                var OutputHorizZoom = getHorizZoom.Element("HorizZoomCmd");
                getCmd = getCmd + OutputHorizZoom.Element("GetValue").Value + " ";
                getCmd = getCmd + OutputHorizZoom.Element("FunctionValue").Value + " ";

                getCmd = getCmd + (char)(13);
                retVal = sendGetCmd(getCmd, out horizZoom);
                break;
            }
            return retVal;
        }

        public bool GetVertZoom(out string vertZoom)
        {
            string getCmd = "Y ";
            vertZoom = "";
            bool retVal = false;
            var getVertZooms = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                               select c;

            foreach (var getVertZoom in getVertZooms)
            {
                var OutputVertZoom = getVertZoom.Element("VertZoomCmd");
                getCmd = getCmd + OutputVertZoom.Element("GetValue").Value + " ";
                getCmd = getCmd + OutputVertZoom.Element("FunctionValue").Value + " ";

                getCmd = getCmd + (char)(13);
                retVal = sendGetCmd(getCmd, out vertZoom);
                break;
            }
            return retVal;
        }

        /// <summary>
        /// Gated by SetCustOutputAspectRatio in the same way as SetHorizZoom.
        /// </summary>
        public bool SetVertZoom(string vertZoom)
        {
            bool retVal = false;
            retVal = SetCustOutputAspectRatio();
            if (retVal)
            {
                string setCmd = "Y ";
                var setVertZooms = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                   select c;

                foreach (var setVertZoom in setVertZooms)
                {
                    var OutputVertZoom = setVertZoom.Element("VertZoomCmd");
                    setCmd = setCmd + OutputVertZoom.Element("SetValue").Value + " ";
                    setCmd = setCmd + OutputVertZoom.Element("FunctionValue").Value + " ";
                    setCmd = setCmd + vertZoom + " ";

                    setCmd = setCmd + (char)(13);
                    retVal = sendSetCmd(setCmd);
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sends the fixed Value stored in OutputAspectRatioCmd. It returns false when that element
        /// or SetOutputPositionCmd is missing, which is what stops the zoom setters on such models.
        /// </summary>
        public bool SetCustOutputAspectRatio()
        {
            string setCmd = "Y ";
            bool retVal = false;
            var setAspectRatios = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                  select c;

            foreach (var setAspectRatio in setAspectRatios)
            {
                if (setAspectRatio.Element("OutputAspectRatioCmd") == null)
                    break;

                var OutputAspectRatio = setAspectRatio.Element("OutputAspectRatioCmd");
                setCmd = setCmd + OutputAspectRatio.Element("SetValue").Value + " ";
                setCmd = setCmd + OutputAspectRatio.Element("FunctionValue").Value + " ";
                setCmd = setCmd + OutputAspectRatio.Element("Value").Value + " ";

                setCmd = setCmd + (char)(13);
                retVal = sendSetCmd(setCmd);
                break;
            }
            return retVal;
        }

        /// <summary>
        /// Unlike SetCustOutputAspectRatio, an absent OutModeSetCurrentCmd counts as success:
        /// retVal starts true and the loop exits before sending. ParameterValue is optional here.
        /// </summary>
        public bool SetCurrentOutMode()
        {
            string setCmd = "Y ";
            bool retVal = true;
            var setOutPosXmls = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                select c;

            foreach (var setOutPosXml in setOutPosXmls)
            {
                if (setOutPosXml.Element("OutModeSetCurrentCmd") == null)
                    break;

                var OutModeSetCurrent = setOutPosXml.Element("OutModeSetCurrentCmd");
                setCmd = setCmd + OutModeSetCurrent.Element("SetValue").Value + " ";
                setCmd = setCmd + OutModeSetCurrent.Element("FunctionValue").Value + " ";
                if (OutModeSetCurrent.Element("ParameterValue") != null)
                    setCmd = setCmd + OutModeSetCurrent.Element("ParameterValue").Value + " ";

                setCmd = setCmd + (char)(13);
                retVal = sendSetCmd(setCmd);
                break;
            }
            return retVal;
        }

        /// <summary>
        /// Same true-when-absent rule as SetCurrentOutMode; this command carries no parameter.
        /// </summary>
        public bool SaveOutputMode()
        {
            string setCmd = "Y ";
            bool retVal = true;
            var outputPosCmds = from c in xdocTelvilor.Elements("SetOutputPositionCmd")
                                select c;

            foreach (var outputPosCmd in outputPosCmds)
            {
                if (outputPosCmd.Element("OutModeSaveCmd") == null)
                    break;

                var OutModeSave = outputPosCmd.Element("OutModeSaveCmd");
                setCmd = setCmd + OutModeSave.Element("SetValue").Value + " ";
                setCmd = setCmd + OutModeSave.Element("FunctionValue").Value + " ";

                setCmd = setCmd + (char)(13);
                retVal = sendSetCmd(setCmd);
                break;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the Name of each Parameter under every Function whose Name matches, in document
        /// order, and an empty list for an unknown function. Descendants finds Parameter elements
        /// at any depth, the same set the enumeration check in GetTelvilorParameter counts.
        /// </summary>
        public List<string> GetFunctionParameters(string functionName)
        {
            List<string> parameters = new List<string>();

            var param = from c in xdocTelvilor.Elements("Function")
                        where c.Element("Name").Value.Equals(functionName)
                        from p in c.Descendants("Parameter")
                        select p.Element("Name").Value.ToString();

            foreach (var m in param)
            {
                parameters.Add(m);
            }
            return parameters;

        }
        /// <summary>
        /// Returns the first matching Function's SetValue and GetValue text, with "" for a missing
        /// element or an unknown function. Those empty results are what GetTelvilorParameter and
        /// SetTelvilorParameter test to refuse functions that cannot be read or written.
        /// </summary>
        public void GetControlTypeValues(string functionName, out string setValue, out string getValue)
        {
            setValue = "";
            getValue = "";
            var set = from c in xdocTelvilor.Elements("Function")
                      where c.Element("Name").Value.Equals(functionName) 
                      select c.Element("SetValue") == null ? "" : c.Element("SetValue").Value.ToString();
            foreach (var m in set)
            {
                setValue = m;
                break;
            }
            var get = from c in xdocTelvilor.Elements("Function")
                      where c.Element("Name").Value.Equals(functionName) 
                      select c.Element("GetValue") == null ? "" : c.Element("GetValue").Value.ToString();
            foreach (var m in get)
            {
                getValue = m;
                break;
            }
        }

        /// <summary>
        /// Returns all RangeStart values first and then all RangeEnd values, not as pairs: two
        /// Value entries covering 0 to 9 and 10 to 20 give 0, 10, 9, 20. Any exception, such as a
        /// Value lacking RangeStart, is swallowed and whatever was collected so far is returned.
        /// </summary>
        public List<string> GetParameterRange(string functionName, string parameterName)
        {
            List<string> values = new List<string>();
            try
            {
                var rangeStarts = from c in xdocTelvilor.Elements("Function")
                                  where c.Element("Name").Value.Equals(functionName)
                                  from p in c.Descendants("Parameter")
                                  from value in p.Descendants("Value")
                                  select value.Element("RangeStart").Value;

                foreach (var m in rangeStarts)
                {
                    values.Add(m.ToString());
                }

                var rangeEnds = from c in xdocTelvilor.Elements("Function")
                                where c.Element("Name").Value.Equals(functionName)
                                from p in c.Descendants("Parameter")
                                from value in p.Descendants("Value")
                                select value.Element("RangeEnd").Value;

                foreach (var m in rangeEnds)
                {
                    values.Add(m.ToString());
                }

                return values;
            }
            catch
            {
                return values;
            }
        }

        /// <summary>
        /// Queries the current input and returns one flag per Button, in InputSelectorText order,
        /// true where the Button's Value equals the reply. With Values "1", "2", "3" and a reply of
        /// "2" the result is false, true, false; a failed query returns false with an empty list.
        /// </summary>
        public bool GetInputSelectorValues(out List<bool> buttonValues)
        {
            string getCmd = "Y ";
            bool returnValue = true;
            string response = "";

            buttonValues = new List<bool>();

            IEnumerable<XElement> buttons = (from e in xdocTelvilor.Elements("InputSelectorCmd")
                                             select e)
                                            .Elements("Button");

            IEnumerable<XElement> getCmdValues = (from e in xdocTelvilor.Elements("InputSelectorCmd")
                                                  select e)
                                                 .Elements("GetValue");

            IEnumerable<XElement> funcValues = (from e in xdocTelvilor.Elements("InputSelectorCmd")
                                                select e)
                                               .Elements("FunctionValue");

            // Only the first GetValue and the first FunctionValue found across InputSelectorCmd
            // elements are used.
            foreach (var getVal in getCmdValues)
            {
                getCmd = getCmd + getVal.Value + " ";
                break;
            }

            foreach (var funcVal in funcValues)
            {
                getCmd = getCmd + funcVal.Value + " ";
                break;
            }


            getCmd = getCmd + (char)(13);
            if ((returnValue = sendGetCmd(getCmd, out response)) == true)
            {
                foreach (var m in buttons)
                {
                    if (m.Element("Value").Value == response)
                    {
                        buttonValues.Add(true);
                    }
                    else
                    {
                        buttonValues.Add(false);
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// buttonIdx is the zero-based position in InputSelectorText. An index outside the buttons
        /// still sends the command, ending after the function code with no value.
        /// </summary>
        public bool SetInputSelectorValue(int buttonIdx)
        {
            string setCmd = "Y ";
            bool returnValue;


            IEnumerable<XElement> buttons = (from e in xdocTelvilor.Elements("InputSelectorCmd")
                                             select e)
                                            .Elements("Button");


            IEnumerable<XElement> setCmdValues = (from e in xdocTelvilor.Elements("InputSelectorCmd")
                                                  select e)
                                                 .Elements("SetValue");

            IEnumerable<XElement> funcValues = (from e in xdocTelvilor.Elements("InputSelectorCmd")
                                                select e)
                                               .Elements("FunctionValue");

            foreach (var setVal in setCmdValues)
            {
                setCmd = setCmd + setVal.Value + " ";
                break;
            }

            foreach (var funcVal in funcValues)
            {
                setCmd = setCmd + funcVal.Value + " ";
                break;
            }

            int i = 0;
            foreach (var m in buttons)
            {
                if ((buttonIdx == i))
                {
                    setCmd = setCmd + m.Element("Value").Value + " ";
                }
                i++;
            }


            setCmd = setCmd + (char)(13);
            returnValue = sendSetCmd(setCmd);
            return returnValue;
        }

        /// <summary>
        /// Any reply other than "0" reads as blanked; a timeout leaves response empty, which also
        /// sets buttonValue to true while the method returns false.
        /// </summary>
        public bool GetBlankValue(out bool buttonValue)
        {
            bool retVal = false;
            string getCmd = "Y ";
            string response = "";
            var getBlankValues = from b in xdocTelvilor.Elements("BlankCmd")
                                 select b;

            foreach (var getBlankValue in getBlankValues)
            {
                getCmd = getCmd + getBlankValue.Element("GetValue").Value + " ";
                getCmd = getCmd + getBlankValue.Element("FunctionValue").Value + " ";

                getCmd = getCmd + (char)(13);
                break;
            }
            // With no BlankCmd element the bare "Y " with no carriage return is still sent.
            retVal = sendGetCmd(getCmd, out response);
            if (response != "0")
            {
                buttonValue = true;
            }
            else
            {
                buttonValue = false;
            }
            return retVal;
        }

        /// <summary>
        /// buttonValue is sent as text as given; after a successful write the method blocks the
        /// calling thread for 50 ms before returning.
        /// </summary>
        public bool SetBlankValue(string buttonValue)
        {
            bool retVal = false;
            string setCmd = "Y ";
            var setBlankValues = from b in xdocTelvilor.Elements("BlankCmd")
                                 select b;

            foreach (var setBlankValue in setBlankValues)
            {
                setCmd = setCmd + setBlankValue.Element("SetValue").Value + " ";
                setCmd = setCmd + setBlankValue.Element("FunctionValue").Value + " ";
                setCmd = setCmd + buttonValue + " ";

                setCmd = setCmd + (char)(13);
                break;
            }
            retVal = sendSetCmd(setCmd);
            if (retVal)
            {
                Thread.Sleep(50);
            }
            return retVal;
        }

        /// <summary>
        /// Same reply rule as GetBlankValue: anything but "0", including an empty reply after a
        /// timeout, reads as frozen.
        /// </summary>
        public bool GetFreezeValue(out bool buttonValue)
        {
            bool retVal = false;
            string getCmd = "Y ";
            string response = "";
            var getFreezeValues = from f in xdocTelvilor.Elements("FreezeCmd")
                                  select f;

            foreach (var getFreezeValue in getFreezeValues)
            {
                getCmd = getCmd + getFreezeValue.Element("GetValue").Value + " ";
                getCmd = getCmd + getFreezeValue.Element("FunctionValue").Value + " ";

                getCmd = getCmd + (char)(13);
                break;
            }
            retVal = sendGetCmd(getCmd, out response);
            if (response != "0")
            {
                buttonValue = true;
            }
            else
            {
                buttonValue = false;
            }
            return retVal;
        }

        /// <summary>
        /// Same pattern as SetBlankValue, but the pause after a successful write is 100 ms.
        /// </summary>
        public bool SetFreezeValue(string buttonValue)
        {
            bool retVal = false;
            string setCmd = "Y ";
            var setFreezeValues = from f in xdocTelvilor.Elements("FreezeCmd")
                                  select f;

            foreach (var setFreezeValue in setFreezeValues)
            {
                setCmd = setCmd + setFreezeValue.Element("SetValue").Value + " ";
                setCmd = setCmd + setFreezeValue.Element("FunctionValue").Value + " ";
                setCmd = setCmd + buttonValue + " ";

                setCmd = setCmd + (char)(13);
                break;
            }
            retVal = sendSetCmd(setCmd);
            if (retVal)
            {
                Thread.Sleep(100);
            }
            return retVal;
        }

        /// <summary>
        /// args[0] is the output path and an optional args[1] a BackgroundWorker; a missing or
        /// wrongly typed argument throws at the cast. Each supported function is queried in turn,
        /// and only successful, non-empty readings are written as Function elements with Name and
        /// ParameterValue, the shape LoadSettings reads back.
        /// </summary>
        public void SaveSettings(params object[] args)
        {
            int progressPercentage = 0;
            float numberOfFunctions;
            float currentFunction = 0;
            bool cancelled = false;
            BackgroundWorker backgroundWorker = null;

            string xmlfile = (string)args[0];

            if (args.GetLength(0) > 1)
                backgroundWorker = (BackgroundWorker)args[1];

            XmlDocument saveSettingsDoc = new XmlDocument();

            // Create an XML declaration. 
            XmlDeclaration xmldecl;
            xmldecl = saveSettingsDoc.CreateXmlDeclaration("1.0", "utf-8", null);

            // Add the new node to the document.
            saveSettingsDoc.AppendChild(xmldecl);

            XmlElement rootElement = saveSettingsDoc.CreateElement("TelvilorSavedSettings");
            saveSettingsDoc.AppendChild(rootElement);

            //Here we just iterate throught our list of functions and build a string;
            numberOfFunctions = SupportedFunctions.Count();

            foreach (string functionName in SupportedFunctions)
            {
                //Report Progress
                if (backgroundWorker != null)
                {
                    // The percentage is taken before the counter advances, so four functions
                    // report 0, 25, 50 and 75, and 100 is never reported. ReportProgress throws
                    // InvalidOperationException unless the worker has WorkerReportsProgress
                    // enabled.
                    progressPercentage = ((int)((currentFunction++ / numberOfFunctions) * 100));
                    backgroundWorker.ReportProgress(progressPercentage);

                    // Cancellation is checked after reporting and before that function is queried;
                    // a cancelled run writes no file, so an existing file at that path is left as
                    // it was.
                    if (backgroundWorker.CancellationPending)
                    {
                        cancelled = true;
                        break;
                    }
                }
                string parameter;
                // Functions without a GetValue return false here and are left out of the file.
                if (GetTelvilorParameter(functionName, out parameter))
                {
                    if (parameter.Length > 0)
                    {
                        // Set Function
                        XmlElement functionElement = saveSettingsDoc.CreateElement("Function");
                        XmlElement functionNameElement = saveSettingsDoc.CreateElement("Name");
                        XmlElement functionParamValElement = saveSettingsDoc.CreateElement("ParameterValue");

                        functionNameElement.InnerText = functionName;
                        functionParamValElement.InnerText = parameter;

                        rootElement.AppendChild(functionElement);

                        functionElement.AppendChild(functionNameElement);
                        functionElement.AppendChild(functionParamValElement);
                    }
                }
            }

            if (!cancelled)
            {
                // XmlDocument.Save overwrites any existing file at this path.
                saveSettingsDoc.Save(xmlfile);
            }
        }

        /// <summary>
        /// Takes the same args layout as SaveSettings. Each saved Function is written back through
        /// SetTelvilorParameter, so enumerated values are the indexes SaveSettings stored, mapped
        /// back to device codes there.
        /// </summary>
        public void LoadSettings(params object[] args)
        {
            string functionName;
            string paramVal;
            string setCmd;
            int progressPercentage = 0;
            float numberOfFunctions;
            float currentFunction = 0;
            BackgroundWorker backgroundWorker = null;

            string xmlfile = (string)args[0];

            if (args.GetLength(0) > 1)
                backgroundWorker = (BackgroundWorker)args[1];


            // Entries are applied in file order, and the results of SetTelvilorParameter are
            // ignored. A Function with no ParameterValue element throws.
            XElement xdoc = XElement.Load(xmlfile);
            var functions = from function in xdoc.Elements("Function") select function;
            // Counting runs the query once, and the loop below runs it again over the same loaded
            // document.
            numberOfFunctions = functions.Count();

            foreach (var function in functions)
            {
                //Report Progress
                if (backgroundWorker != null)
                {
                    progressPercentage = ((int)((currentFunction++ / numberOfFunctions) * 100));
                    backgroundWorker.ReportProgress(progressPercentage);

                    // Cancelling stops applying saved values but does not skip the after-load
                    // commands below.
                    if (backgroundWorker.CancellationPending)
                        break;
                }

                functionName = function.Element("Name").Value;
                paramVal = function.Element("ParameterValue").Value;
                // A function name the selected model lacks has no SetValue there and is skipped
                // without sending.
                SetTelvilorParameter(functionName, paramVal);
            }

            //Do post load calls... This is specialized **BUT** only happens after
            //all the parameters have been set
            setCmd = "";
            {
                // Each child of every AfterLoadCmds element becomes "Y", its SetValue, its Value
                // and a carriage return, with no function code added, and each send's result is
                // ignored. A child lacking either element throws NullReferenceException.
                var afterLoadFunctions = from al_function in xdocTelvilor.Elements("AfterLoadCmds") select al_function;

                foreach (var function in afterLoadFunctions)
                {
                    foreach (var child in function.Elements())
                    {
                        setCmd = "Y ";
                        setCmd = setCmd + child.Element("SetValue").Value + " ";
                        setCmd = setCmd + child.Element("Value").Value + " ";
                        setCmd = setCmd + (char)(13);
                        sendSetCmd(setCmd);
                    }
                }
            }
        }   
    }
}
