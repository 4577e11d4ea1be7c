/*
 * Restores calibration arrays on the instrument to default values held in embedded resource text
 * files. UserRun picks a pair of baseband resource files from the RF and BB board HWID and OF
 * revision, copies their values into two arrays fetched in UserSetup, and writes them back.
 * DefaultUPCArrays instead walks a master list, keeps the resources whose group, option, firmware
 * and hardware conditions match this instrument, and parses each through GetDefinition into
 * mCalArraysByResource before writing every claimed array. The read-only and read-write array
 * dictionaries are shared caches, and an array already read as an input may not then be defaulted.
 */
namespace Agilent.CalTest.Modules.MxgCalibration
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Agilent.Apa;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.TMFramework.ComponentModel;

    [CalTestAlgorithmAttribute(146, "Cal Array Defaults", default(OperationTypeEnum), default(OperationRecoverTypeEnum))]
    [System.ComponentModel.DesignerCategoryAttribute("Code")]
    public class CalArrayDefault : Agilent.CalTest.Modules.MxgCalibration.Measurements.MxgAdjustmentBase {
        
        /// <summary>
        /// Read-write copy of the power-boost cal array, fetched in UserSetup and overwritten
        /// element by element in UserRun; it stays null when mUPCCalDefault is true.
        /// </summary>
        protected System.Collections.Generic.List<double> mBbIqGainPowerBoostPower;
        
        /// <summary>
        /// Read-write copy of the RMS target cal array, fetched and filled the same way as
        /// mBbIqGainPowerBoostPower.
        /// </summary>
        protected System.Collections.Generic.List<double> mBbIqRmsTarget;
        
        protected string mModel;

        /// <summary>
        /// When true, UserSetup skips fetching the two baseband arrays and leaves them null;
        /// UserRun fills those lists, so it needs this to be false.
        /// </summary>
        protected bool mUPCCalDefault = false;

        /// <summary>
        /// Maps resource name to (array name to default values). GetDefinition builds it during
        /// DefaultUPCArrays, and DefaultCalArrays writes from it; a resource gets an entry only if
        /// it claimed at least one array.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>> mCalArraysByResource = null;

        /// <summary>
        /// Array names already claimed by an earlier resource in the master list; the first
        /// resource that names an array wins, and later ones are logged and ignored.
        /// </summary>
        private System.Collections.Generic.List<string> mArraysDefaultedByPreviouseResource = null;

        protected System.Collections.Generic.List<string> mArraysThatWontBeDefaulted = null;

        /// <summary>
        /// Cache of arrays that will be written back, keyed by name; GetUpdatedArray and
        /// GetDefinition add to it, and write-back looks arrays up by the same name.
        /// </summary>
        protected System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> mArraysForReadWrite = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>();

        /// <summary>
        /// Cache of arrays read only as inputs for calculations; GetDefinition throws rather than
        /// default any array that is already here.
        /// </summary>
        protected System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> mArraysForReadOnly = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>();

        /// <summary>
        /// Also the header line expected in the resource file: updateCalArrayBasedOnResourceFile
        /// fails when the file's comma-free line differs from this name.
        /// </summary>
        protected string mBbIqGainPowerBoostPowerArrayName = "BB: IQ GAIN POWER BOOST POWER";

        protected string mBbIqRmsTargetArrayName = "BB: IQ RF RMS TARGET";

        /// <summary>
        /// Empty until updateCorrectArrayNameinResource picks a resource name from the board
        /// revisions, which UserRun does before reading any file.
        /// </summary>
        protected string mBbIqGainPowerBoostPowerFileName = "";

        protected string mBbIqRmsTargetFileName = "";

        public CalArrayDefault(System.ComponentModel.IContainer container) : 
                base(container) {
        }
        
        public CalArrayDefault() : 
                base() {
        }
        

        
        protected override void UserAssemble() {
            base.UserAssemble();
            this.mModel = this.mDut.ModelNumber;
        }
        
        protected override void UserSetup() {
            base.UserSetup();
            // CalibrationBegin runs before the arrays are fetched; UserCleanup ends it with
            // CalibrationEnd.
            this.CalibrationBegin();
            if (!this.mUPCCalDefault)
            {
                // These are the same lists UserRun fills from the resource files and then writes
                // back to the instrument by the same array names.
                this.mBbIqGainPowerBoostPower = this.GetCalArrayForReadWrite(this.mBbIqGainPowerBoostPowerArrayName);
                this.mBbIqRmsTarget = this.GetCalArrayForReadWrite(this.mBbIqRmsTargetArrayName);
            }
        }

        /// <summary>
        /// This method is called by the FrameWork at the end of every run.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();

            // Waits for pending instrument work, then resets before ending the calibration, so the
            // error report below is sent after the reset.
            this.mDut.OperationComplete();
            this.mDut.Reset();
            this.CalibrationEnd();

            // Pass and Completed report nothing; Abort sends the aborted error tag, and every
            // other outcome sends the failure tag.
            switch (this.Status)
            {
                case PrimaryOutcome.Pass:
                case PrimaryOutcome.Completed:
                    break;
                case PrimaryOutcome.Abort:
                    this.mDut.WriteDevice( "DIAG:ERR:REP 'Err_CalArrayDefault_Aborted'" );
                    break;
                default:
                    this.mDut.WriteDevice( "DIAG:ERR:REP 'Err_CalArrayDefault_Failure'" );
                    break;
            }
        }

        /// <summary>
        /// Kick off a new adjustment based on the current test limits.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {            
            bool success = false;
            
            // Must run first, because it sets the two resource file names from the RF and BB board
            // revisions, and they are empty before this call.
            updateCorrectArrayNameinResource();

           // Each file's values go into the list fetched in UserSetup; the flag is false if the
           // resource is missing or its header line differs from the array name.
           success = updateCalArrayBasedOnResourceFile(mBbIqGainPowerBoostPowerFileName, mBbIqGainPowerBoostPower, mBbIqGainPowerBoostPowerArrayName);
           // Short-circuits, so the RMS target file is not read once the power-boost file has
           // failed; each failure has already set the status false itself.
           success = success && updateCalArrayBasedOnResourceFile(mBbIqRmsTargetFileName, mBbIqRmsTarget, mBbIqRmsTargetArrayName);
           this.UpdateStatus(success);

           // Arrays reach the instrument only when both files loaded; ApplyCalArrays and FlushCal
           // follow both writes.
           if (success)
           {
               this.WriteModifiedArrayToDut(mBbIqGainPowerBoostPowerArrayName);
               this.WriteModifiedArrayToDut(mBbIqRmsTargetArrayName);
               ApplyCalArrays();
                    mDut.FlushCal();
            } 

            return this.Status;
        }

        // the main function that load the arraymasterlist - which is the original arraylist plus other fies that need to be defaulted
        // 1. each line has these: ResourceName Group Options FWRev ModuleDependency Override HardwareRev HWID
        // we check all of the condition, if met then we process it by calling GetDefinition

        protected void DefaultUPCArrays()
        {
            // The reader comes from the virtual GetMasterListReader, so a derived class can supply
            // another list; both maps are rebuilt on each call, so every run starts with no arrays
            // claimed.
            System.IO.StringReader reader = this.GetMasterListReader();
            this.mCalArraysByResource = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>>();
            this.mArraysDefaultedByPreviouseResource = new System.Collections.Generic.List<string>();

            int totalArraysToDefault = 0;
            // Counts every physical line, including comments and blanks, so the error message
            // points to the right line of the list.
            int lineNumber = 1;

            // Read once; every line's firmware and option expressions are matched against these
            // same two strings.
            string firmwareString = this.Dut.FWRev;
            string optionsString = this.Dut.GetOptionString();

            string currentLine = this.ReadLine(reader);

             while(currentLine != null)
            {
                this.PauseService.Check(this);

                // An apostrophe marks a comment line; ReadLine has already removed quotes and
                // trimmed, so whitespace-only lines arrive as empty and are skipped.
                if(!currentLine.StartsWith("'") && currentLine != "")
                {
                    try
                    {
                        // parse the current line
                        char[] delimiterChars = new char[] { ',' };
                        // A line needs at least eight comma fields; fewer makes an index throw,
                        // which the catch below reports with this line number. Extra fields are
                        // ignored.
                        string[] split = currentLine.Split(delimiterChars);
                        string resourceName = split[0].Trim();
                        string arrayGroup = split[1].Trim();
                        string options = split[2].Trim();
                        string firmwareRev = split[3].Trim();
                        string hardwareDependency = split[4].Trim();
                        string overRide = split[5].Trim();
                        string hardwareRev = split[6].Trim();
                        string hwid = split[7].Trim();

                        // check the type
                        // Group to default
                        if (IsArrayPartOfTheGroupWeAreDefaulting(arrayGroup))
                        {
                            // first check options
                            if (IsArrayValidForTheseOptions(options, optionsString))
                            {
                                // second check firmware
                                if (IsArrayValidForThisFirmwareRev(firmwareRev, firmwareString))
                                {
                                    // finally check the hardware version
                                    bool shouldDefaulThisArray = false;
                                    // An empty override column lets the OF rev and HWID regex
                                    // columns decide, both tested against the board named in the
                                    // dependency column; otherwise the column names a public
                                    // method of this class with the HwDependencyEvaluatorDelegate
                                    // signature, such as GreaterOrEqual or LessThan.
                                    if (overRide == "")
                                    {
                                        shouldDefaulThisArray = (this.IsArrayValidForThisHardwareOFRev(hardwareRev, hardwareDependency) &&
                                            this.IsArrayValidForThisHardwareHwid(hwid, hardwareDependency));
                                    }
                                    else // run the override function
                                    {
                                        // If no public method has that name, the array is not
                                        // defaulted; a method with a different signature makes
                                        // CreateDelegate throw, which is reported as a bad line.
                                        System.Reflection.MethodInfo method = this.GetType().GetMethod(overRide);
                                        if (method != null)
                                        {
                                            HwDependencyEvaluatorDelegate evaluateHwDependency = ((HwDependencyEvaluatorDelegate)System.Delegate.CreateDelegate(typeof(HwDependencyEvaluatorDelegate), this, method));
                                            // Example: override GreaterOrEqual with dependency RF,
                                            // HWID column 4 and a blank OF rev column defaults the
                                            // array when the RF board HWID is 4 or more.
                                            shouldDefaulThisArray = evaluateHwDependency(hardwareDependency, hwid, hardwareRev);
                                        }
                                    }

                                    if (shouldDefaulThisArray)
                                    {
                                        // A resource that already claimed arrays is not loaded
                                        // again; the repeated line is only logged.
                                        if (this.mCalArraysByResource.ContainsKey(resourceName))
                                        {
                                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Special, string.Format("{0} appears more than once in the CalArrayMasterList...ignoring", resourceName));
                                        }
                                        else
                                        {
                                            // GetDefinition returns how many arrays this resource
                                            // newly claimed, and these counts add up to the
                                            // progress total.
                                            totalArraysToDefault += GetDefinition(resourceName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // bad line in file
                        string message = string.Format("Problem reading master cal array list line number {0}.", lineNumber);
                        // Any failure on this line, including one thrown while loading its
                        // resource file, is rethrown with the line number and the original as
                        // inner exception.
                        throw new System.Exception(message, ex);
                    }
                }

                lineNumber++;
                currentLine = this.ReadLine(reader);
            }
            
            // The total equals the arrays claimed across all resources, and DefaultCalArrays
            // increments once per array, so progress ends exactly at this total.
            this.SetProgressBarTotalSteps(totalArraysToDefault);

            foreach (string resourceName in this.mCalArraysByResource.Keys)
            {
                this.PauseService.Check(this);
                // Nothing is written until the whole list has been parsed, so every claim and
                // read-only check is done before the instrument changes.
                DefaultCalArrays(resourceName);
            }

            mDut.FlushCal();
            mDut.OperationComplete();
            mDut.BackupCals();
            mDut.OperationComplete();

            // Status here is still the value from before DeterminePassStatus runs, so the extra
            // :FREQ:EXT:SERV flush and backup depend on the earlier outcome.
            if (this.Status == PrimaryOutcome.Pass)
            {
                mDut.WriteDevice( ":FREQ:EXT:SERV:CAL:FLUSH" );
                mDut.OperationComplete();
                mDut.WriteDevice( ":FREQ:EXT:SERV:CAL:BACK" );
                mDut.OperationComplete();
            }

            this.DeterminePassStatus();
        }
        /// <summary>
        /// Virtual so a derived class can judge the written arrays; this version always passes true
        /// to UpdateStatus.
        /// </summary>
        protected virtual void DeterminePassStatus()
        {
            this.UpdateStatus(true);  // no default value check for arrays right now.
        }

        protected virtual System.IO.StringReader GetMasterListReader()
        {
            // By default the list is the embedded CalArrayMasterList string resource.
            return new System.IO.StringReader(Properties.Resources.CalArrayMasterList);
        }

         private bool IsArrayPartOfTheGroupWeAreDefaulting(string calArrayGroups)
         {
             bool result = false;

             // The group column may hold several groups separated by '|'; the array qualifies if
             // any one of them is accepted by IsGroupToDefault.
             string[] arrayGroups = calArrayGroups.Split('|');
             foreach(string group in arrayGroups)
             {
                 if(this.IsGroupToDefault(group))
                 {
                     result = true;
                     break;
                 }
             }

             return result;
         }

        /// <summary>
        /// Virtual hook; this version accepts every group, so only the option, firmware and
        /// hardware columns filter lines.
        /// </summary>
        protected virtual bool IsGroupToDefault(string s)
         {
             return true;
         }

        #region Methods evaluating the hardware dependencies
         /// <summary>
         /// Override evaluator named in the master list. A required HWID that is not an integer, or
         /// a module outside UPC, RF, BB and MW, gives false; otherwise the board's HWID is
         /// compared with the required one. Example: required "3" against board HWID 5 gives true.
         /// </summary>
         public bool GreaterOrEqual( string moduleName, string hwidString, string ofRevString )
         {
             int hwid;
             try
             {
                 hwid = int.Parse( hwidString );
             }
             catch
             {
                 return false;
             }
             if( moduleName == "UPC" || moduleName == "RF" || moduleName == "BB" || moduleName == "MW" )
                 return ModuleRevIsGreaterThanOrEqual( moduleName, hwid, ofRevString == "" ? '0' : ofRevString.ToCharArray()[0] );
             return false;
         }

         public bool ModuleRevIsGreaterThanOrEqual( string module, int hwid, char ofRev )
         {
             bool isGreaterThanOrEqual = false;

             // The board's HWID string must parse as a 16-bit integer, or Convert throws; an
             // unknown module name throws in convert2MxgBoardEnum.
             int boardHwid = Convert.ToInt16( mDut.ModuleHwid( convert2MxgBoardEnum( module )) );
             // Either branch ends as boardHwid >= hwid: board 4 against required 4 gives true, and
             // board 3 gives false.
             if( !( boardHwid < hwid ) )
                 isGreaterThanOrEqual = true;
             else isGreaterThanOrEqual = boardHwid >= hwid;

             return isGreaterThanOrEqual;
         }

         public MxgBoardNameEnum convert2MxgBoardEnum( string module )
         {
             switch( module )
             {
                 case "RF":	return MxgBoardNameEnum.RF;
                 case "BB":	return MxgBoardNameEnum.BB;
                 case "MW":	return MxgBoardNameEnum.MW;
                 case "UPC":	return MxgBoardNameEnum.UPC;
             }
            // Any other name throws, so an unknown board in the dependency column fails the
            // master-list line whenever a check needs that board.
            throw new Exception( "Invalid MXG modue " + module + "in CalArrayDefault");
        }

         public bool LessThan( string moduleName, string hwidString, string ofRevString )
         {
             // Plain negation, so an unparsable HWID or an unknown module, which make
             // GreaterOrEqual false, make LessThan true.
             return !GreaterOrEqual( moduleName, hwidString, ofRevString );              
         }
        #endregion

        #region Methods validating hardware compatibility
         /// <summary>
         /// An empty expression accepts any option string. A leading '!' is stripped and the match
         /// result inverted. The regex is unanchored, so it matches anywhere: '!X' rejects any
         /// option string containing X.
         /// </summary>
         private bool IsArrayValidForTheseOptions(string optionExpression, string optionString)
         {
             bool valid = true;
             bool switchValidInvalid = false;
             if (optionExpression != null && optionExpression != string.Empty)
             {
                 if (optionExpression.IndexOf('!') == 0)
                 {
                     optionExpression = optionExpression.Remove(0, 1);
                     switchValidInvalid = true;
                 }

                 System.Text.RegularExpressions.Regex options = new System.Text.RegularExpressions.Regex(optionExpression);
                 valid = options.IsMatch(optionString);
             }
             if (switchValidInvalid) valid = !valid;
             return valid;
         }

         private bool IsArrayValidForThisFirmwareRev(string firmwareRevExpression, string firmwareRevString)
         {
             bool valid = true;
             // An empty expression accepts any firmware; there is no '!' negation here, and the
             // regex is also unanchored.
             if (firmwareRevExpression != null && firmwareRevExpression != string.Empty)
             {
                 System.Text.RegularExpressions.Regex firmware = new System.Text.RegularExpressions.Regex(firmwareRevExpression);
                 valid = firmware.IsMatch(firmwareRevString);
             }
             return valid;
         }

         private bool IsArrayValidForThisHardwareOFRev(string hardwareRevExpression, string hardwareDependency)
         {
             bool valid = true;
             bool switchValidInvalid = false;

             // The OF rev is read from the board only when the expression is non-empty, so an
             // empty column never needs a valid dependency board name.
             if (hardwareRevExpression != null && hardwareRevExpression != string.Empty)
             {
                 if (hardwareRevExpression.IndexOf('!') == 0)
                 {
                     hardwareRevExpression = hardwareRevExpression.Remove(0, 1);
                     switchValidInvalid = true;
                 }

                 System.Text.RegularExpressions.Regex hardwareRev = new System.Text.RegularExpressions.Regex(hardwareRevExpression);
                 
                 // The dependency column names the board (UPC, RF, BB or MW) whose OF rev string
                 // the regex is tested against.
                 string ofRevSring = mDut.ModuleOfRev( convert2MxgBoardEnum( hardwareDependency ) );
                 valid = hardwareRev.IsMatch(ofRevSring);
             }
             if (switchValidInvalid) valid = !valid;
             return valid;
         }

         private bool IsArrayValidForThisHardwareHwid(string hwidExpression, string hardwareDependency)
         {
             bool valid = true;
             bool switchValidInvalid = false;

             // Same empty and '!' rules as the OF rev check, applied here to the dependency
             // board's HWID string.
             if (hwidExpression != null && hwidExpression != string.Empty)
             {
                 if (hwidExpression.IndexOf('!') == 0)
                 {
                     hwidExpression = hwidExpression.Remove(0, 1);
                     switchValidInvalid = true;
                 }

                 System.Text.RegularExpressions.Regex hwid = new System.Text.RegularExpressions.Regex(hwidExpression);

                 string hwidString = this.Dut.ModuleHwid(convert2MxgBoardEnum(hardwareDependency));
                 valid = hwid.IsMatch(hwidString);
             }
             if (switchValidInvalid) valid = !valid;
             return valid;
         }
         #endregion


        #region Methods for reading and writing the default definitions.
        // this function use the info from the resource file to calculate each array and write it to DUT
        private void DefaultCalArrays(string resourceName)
        {
            // Each claimed array is fetched read-write, emptied and refilled with the resource
            // values, so its length becomes the resource's length; it is then written back by
            // name.
            foreach (string name in this.mCalArraysByResource[resourceName].Keys)
            {
                this.PauseService.Check(this);
                List<double> modifiedList = this.GetCalArrayForReadWrite(name);
                modifiedList.Clear();
                modifiedList.InsertRange(0, this.mCalArraysByResource[resourceName][name]);
                            
                this.WriteModifiedArrayToDut(name);

                // One progress step per array, matching the count GetDefinition returned for this
                // resource.
                this.IncrementProgress();
            }
        }

       // this function load the resource file for the array
       // and do complex calculation needed to get the array of values
        private int GetDefinition(string resourceName)
        {
            // The resource must exist, since a null buffer fails at Length below; that exception
            // surfaces through the master-list catch with its line number.
            byte[] fileContents = this.GetResourceBuffer(resourceName);


            MemoryStream ms = new MemoryStream(fileContents, 0, fileContents.Length, false);
            StreamReader reader = new StreamReader(ms, false);

            int lineNumber = 1;
            
            bool done = false;
            Dictionary<string, List<double>> arrays = null;
            // RetrieveDefaultValues parses the file unless its first real line names another
            // public method with the DefaultArraysDelegate signature, which then receives the line
            // after it.
            DefaultArraysDelegate delegate2Use = new DefaultArraysDelegate(this.RetrieveDefaultValues);
            string line = null;
            line = this.ReadLine(reader);
            // A resource file needs more than one line for a delegate to run, and the delegate
            // runs at most once, since the loop ends right after it.
            while (!reader.EndOfStream && (!done))
            {
                this.PauseService.Check(this);

                // Comment and blank lines before the first real line are skipped, with the line
                // count kept up to date.
                if ((line.StartsWith("'") || (line == "")))
                {
                    lineNumber++;
                    line = this.ReadLine(reader);
                    continue;
                }
                try
                {
                    if (!done)
                    {
                        // GetMethod finds only public methods, so a line of array names normally
                        // gives null and is handed unchanged to the default parser.
                        System.Reflection.MethodInfo method = this.GetType().GetMethod(line);
                        if (method != null)
                        {
                            delegate2Use = (DefaultArraysDelegate)System.Delegate.CreateDelegate(typeof(DefaultArraysDelegate), this, method);
                            line = this.ReadLine(reader);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // bad line in file
                    string message = string.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber);
                    throw new System.Exception(message, ex);
                }
                // The delegate reads the rest of the file from the same reader and returns the map
                // of array names to values.
                delegate2Use(resourceName, line, lineNumber, reader, out arrays);
                done = true;
                break;
            }
            // Claims each array for this resource unless an earlier resource already claimed it.
            foreach (string arrayName in arrays.Keys)
            {
                if (mArraysDefaultedByPreviouseResource.Contains(arrayName))
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Special, string.Format("{0} is specified by more than one resource file. Entry in {1} is being ignored.", arrayName, resourceName));
                }
                else
                {
                    // An array already read as an input for other calculations cannot be defaulted
                    // afterwards, so the whole run stops instead.
                    if (this.mArraysForReadOnly.ContainsKey(arrayName))
                    {
                        string message = string.Format("{0} was read from the DUT for purposes of calculating other arrays, defaulting it now could result in corrupt data./nModify the order in which cal arrays are defaulted.", arrayName );
                        throw new System.Exception(message);
                    }
                    mArraysDefaultedByPreviouseResource.Add(arrayName);
                    if (!mCalArraysByResource.ContainsKey(resourceName))
                    {
                        mCalArraysByResource.Add(resourceName, new Dictionary<string, List<double>>());
                    }
                    // An existing read-write copy is kept; the resource map still holds the newly
                    // parsed list, which DefaultCalArrays copies into the cached copy.
                    if (!this.mArraysForReadWrite.ContainsKey(arrayName))
                        this.mArraysForReadWrite.Add(arrayName, arrays[arrayName]);
                    mCalArraysByResource[resourceName].Add(arrayName, arrays[arrayName]);
                }
            }
            // Returns the number of arrays newly claimed, or 0 when earlier resources took every
            // array or the file named none.
            return mCalArraysByResource.ContainsKey(resourceName) ? mCalArraysByResource[resourceName].Count : 0;
        }

        /// <summary>
        /// Default parser. The first real line names the arrays, either separated by commas or,
        /// after '?', as a regex over the instrument's cal array names. Later lines build one value
        /// list that every named array receives: either a single range line with ':' or a series of
        /// lines whose last comma field is appended in order.
        /// </summary>
        private void RetrieveDefaultValues( string resourceName, string line, int lineNumber, System.IO.StreamReader fileContents, out Dictionary<string, List<double>> arrays )
        {
            // This flag is true once the name line has been read.
            bool namesRead = false; //specify the array names on the first pass
            bool arrayModificationStarted = false;
            string currentStyle = "StartIndex:StopIndex,value OR StartValue:Step:StopValue OR index,value";
            arrays = new Dictionary<string, List<double>>();
            List<double> calData = new List<double>();
            try
            {
                while (true)
                {
                    if ((line.StartsWith("'") || (line == "")))
                    {
                        if (fileContents.EndOfStream)
                            break;
                        lineNumber++;
                        line = this.ReadLine(fileContents);
                        continue;
                    }

                    // the first non comment line
                    // the 1st line -- array names
                    if (!namesRead)
                    {
                        // Example: '?^RF: ' adds an empty list for each trimmed instrument cal
                        // array name the pattern matches; a name that matches twice makes Add
                        // throw.
                        if (line.StartsWith("?"))
                        {
                            line = line.Remove(0, 1);
                            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(line);
                            foreach (string calArrayName in mDut.CalArrayNames())
                            {
                                string name = calArrayName.Trim();
                                if (regex.IsMatch(name))
                                    arrays.Add(name, new List<double>());
                            }
                        }
                        else
                        {
                            // Empty fields are skipped, but names are used as written, and a name
                            // listed twice makes Dictionary.Add throw.
                            string[] variablelist = line.Split(new char[] { ',' });
                            foreach (string s in variablelist)
                            {
                                string name = s;

                                if (name != "")
                                    arrays.Add(name, new List<double>());

                            }
                        }

                        namesRead = true;
                    }
                    else
                    {
                     // arrays were defined
                    try
                    {
                        // 2nd line style
                        if ( !arrayModificationStarted && line.Contains( ":" ) )
                        {
                                // Only the first value line can be a range; once index,value lines
                                // have started, a later line with ':' is parsed as index,value.
                                arrayModificationStarted = true;
                                // Splitting on both ':' and ',' and dropping empty fields gives
                                // the numbers in order: '0:9,1.5' gives start 0, stop 9 and value
                                // 1.5.
                                string[] variablelist = line.Split( new char[] { ':', ',' } );
                                List<string> list = new List<string>();
                                for( int i = 0; i < variablelist.Length; i++ )
                                {
                                    if( variablelist[i] != "" )
                                        list.Add( variablelist[i] );
                                }
                                variablelist = list.ToArray();
                                if( line.Contains( "," ) )
                                {
                                    int startIndex = Convert.ToInt32( variablelist[0] );
                                    int stopIndex = Convert.ToInt32( variablelist[1] );
                                    double value = Convert.ToDouble( variablelist[2], System.Globalization.CultureInfo.InvariantCulture );
                                    ArrayMath.DefaultArray<double>( ref calData, value, startIndex, stopIndex );
                                }
                                else
                                {
                                    // Without a comma the three fields are start, step and stop,
                                    // in that order: '0:0.5:2' gives start 0, step 0.5 and stop 2.
                                    double startValue = Convert.ToDouble( variablelist[0], System.Globalization.CultureInfo.InvariantCulture );
                                    double stopValue = Convert.ToDouble( variablelist[2], System.Globalization.CultureInfo.InvariantCulture );
                                    double step = Convert.ToDouble( variablelist[1], System.Globalization.CultureInfo.InvariantCulture );
                                    ArrayMath.DefaultArray( ref calData, startValue, step, stopValue );
                                }
                                // Reading ends after the range line; any later lines are ignored,
                                // and the range alone defines calData.
                                break;
                        }

                            arrayModificationStarted = true;
                            currentStyle = "index,value";
                            string[] valueFields = line.Split( new char[] { ',' } );
                            List<string> nonEmptyValueFields = new List<string>();
                            for( int i = 0; i < valueFields.Length; i++ )
                            {
                                if( valueFields[i] != "" )
                                    nonEmptyValueFields.Add( valueFields[i] );
                            }
                            valueFields = nonEmptyValueFields.ToArray();

                            // Only the last non-empty field is taken and values are appended in
                            // file order, so lines must be listed in index order: '0,1.5' then
                            // '1,2.0' gives [1.5, 2.0].
                            double lastValue = Convert.ToDouble( valueFields[valueFields.Length - 1], System.Globalization.CultureInfo.InvariantCulture );

                            calData.Add( lastValue );
                    }
                     catch
                    {
                        // The message carries the expected format text; the outer catch adds the
                        // resource name and line number.
                        throw new System.Exception( "Could not parse line in file to expected cal array value. Format is expected to be " + currentStyle );
                    }
                    }
                    // The current line has already been processed before this check, so the last
                    // data line is not lost at end of file.
                    if( fileContents.EndOfStream )
                    {
                        break;
                    }

                    lineNumber++;
                    line = this.ReadLine(fileContents);

                }
                  
                    // assign the value to the arrays
                  foreach( string arrayName in arrays.Keys )
                  {
                      // Every named array gets its own copy of the same values, so all arrays in
                      // one file default to identical contents.
                      arrays[arrayName].AddRange( calData );
                  }
            }
            catch (System.Exception ex)
            {
                // bad line in file
                string message = string.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber);
                throw new System.Exception(message, ex);
            }
        }

        /// <summary>
        /// Removes every double quote and trims, so quoted CSV fields read like plain ones. Null at
        /// the end of the input, which ends the master list loop.
        /// </summary>
        protected string ReadLine(System.IO.TextReader fileContents)
        {
            string line = fileContents.ReadLine();
            if (line == null)
                return null;
            int index = line.IndexOf("\"");
            while (index >= 0)
            {
                line = line.Remove(index, 1);
                index = line.IndexOf("\"");
            }
            line = line.Trim();
            return line;
        }
        #endregion
        #region copy from FwBase class
        // for case 2 we may need to use different resource files
        // correct array names.
        void updateCorrectArrayNameinResource()
        {
            // Both HWIDs and the BB OF rev must parse as 16-bit integers, or Convert throws and
            // UserRun stops. newC2 holds when the RF HWID is above 4, and newMoab when the BB HWID
            // and OF rev are both 0.
            bool newC2 = Convert.ToInt16(this.mDut.ModuleHwid(MxgBoardNameEnum.RF)) > 4;
            bool newMoab = Convert.ToInt16(this.mDut.ModuleHwid(MxgBoardNameEnum.BB)) == 0 && Convert.ToInt16(this.mDut.ModuleOfRev(MxgBoardNameEnum.BB)) == 0;
            // The four branches cover every combination, so both file names are always set.
            // Example: RF HWID 6 with BB HWID 0 and OF rev 0 makes newC2 and newMoab both true and
            // selects the _OldC2_NewMoab pair.
            if (newC2 && !newMoab)
            {
                mBbIqGainPowerBoostPowerFileName = ("BbIqGainPowerBoostPower_NewC2_NewMoab");
                mBbIqRmsTargetFileName = "BbIqRmsTarget_NewC2NewMoab";
            }
            else
                if (newC2 && newMoab)
                {
                    mBbIqGainPowerBoostPowerFileName = ("BbIqGainPowerBoostPower_OldC2_NewMoab");
                    mBbIqRmsTargetFileName = "BbIqRmsTarget_OldC2NewMoab";
                }
            else
                if (!newC2 && !newMoab)
                {
                    mBbIqGainPowerBoostPowerFileName = ("BbIqGainPowerBoostPower_NewC2_OldMoab");
                    mBbIqRmsTargetFileName = "BbIqRmsTarget_NewC2OldMoab";
                }
            else
                    if (!newC2 && newMoab)
                    {
                        mBbIqGainPowerBoostPowerFileName = ("BbIqGainPowerBoostPower_OldC2_OldMoab");
                        mBbIqRmsTargetFileName = "BbIqRmsTarget_OldC2OldMoab";
                    }

        }

        protected virtual byte[] GetResourceBuffer(string resourceName)
        {
            // ResourceManager.GetObject returns null for an unknown name, which
            // updateCalArrayBasedOnResourceFile checks; the cast throws if the resource is not a
            // byte array.
            return (byte[])Agilent.CalTest.Modules.MxgCalibration.Properties.Resources.ResourceManager.GetObject(resourceName, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///  Setup the Arrays with the data that's in the Resource XML files.
        /// </summary>
        /// <param name="resourceName">Use this to determine the xml file to open
        /// to setup a given array.</param>
        /// <param name="calArray">The array to update.</param>
        /// <param name="arrayName">The name of the array in the file.</param>
        /// <returns>Whether the array was successfully setup.</returns>
        bool updateCalArrayBasedOnResourceFile(string resourceName, List<double> calArray, string arrayName)
        {
            Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, string.Format("updating the array {0}", arrayName));
            bool result = true;
            byte[] fileContents = this.GetResourceBuffer(resourceName);

            // A missing resource fails the status and returns false instead of throwing.
            if (fileContents == null)
            {
                Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, string.Format("array: {0} doesn't exist", arrayName));
                this.UpdateStatus(false);
                result = false;
                return result;
            }

            MemoryStream ms = new MemoryStream(fileContents, 0, fileContents.Length, false);
            StreamReader reader = new StreamReader(ms, false);
                      
            // i counts only non-comment lines, starting with the header as 0, so data line n is
            // written to index n-1; a data line before the header would target index -1 and throw.
            int i = 0;
            string line = null;
            while (!reader.EndOfStream)
            {
                line = this.ReadLine(reader);
                this.PauseService.Check(this);

                if (line.StartsWith("'") || (line == ""))
                    continue;

                // Data lines read 'index,value', and only the second field is used: after the
                // header, '0,1.5' then '1,2.0' set elements 0 and 1.
                string[] list = line.Split(new char[] { ',' });
                // Any line without commas counts as the header and must equal the array name
                // exactly, after ReadLine has removed quotes and trimmed.
                if (list.Length == 1) // first line
                {
                    if (list[0] != arrayName)
                    {
                        Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, string.Format("array: {0} doesn't match the resource file", arrayName));
                        this.UpdateStatus(false);
                        result = false;
                        return result;
                    }
                }
                else
                {
                    // Writes in place, so calArray must already hold at least as many elements as the
                    // file has data lines, or this throws.
                    calArray[i-1] = Convert.ToDouble(list[1], System.Globalization.CultureInfo.InvariantCulture);
                }
                i++;
            }
            return result;
            
        }


        #endregion

        #region copy from CalBase class

        // a very important function use to get all of the calArrays that should be write to DUT
        // when we modify the array instead we store it temporarily was dictionaries. using name as a 
        // key to to get the array instead of "this" as described since we need to be able to modify the 
        // array name so we can write it
        /// <summary>
        /// Used to get access to a cal array
        /// </summary>
        /// <param name="name">The name of the cal array</param>
        /// <param name="readOnly">Whether you will be reading (true) or modifying (false) the cal array. It is up to
        /// the developer to overwrite the device cal array with local data when you are finished modifying the array.
        /// This is all handled by the framework through the WriteModifiedArrayToDut method.</param>
        protected System.Collections.Generic.List<double> GetUpdatedArray(string name, bool readOnly)
        {
            System.Collections.Generic.List<double> cal;
            // The read-write cache is checked first, so once an array is modifiable every caller
            // gets that same list, even one that asks read-only.
            if (this.mArraysForReadWrite.ContainsKey(name))
            {
                cal = this.mArraysForReadWrite[name];
            }
            else
            {
                // A read-only request reuses the cached read copy; a modify request fetches a
                // read-write copy and adds it to the write cache, leaving the read copy in place.
                if (this.mArraysForReadOnly.ContainsKey(name))
                {
                    if (readOnly) cal = this.mArraysForReadOnly[name];
                    else
                    {
                        cal = this.GetCalArrayForReadWrite(name);
                        this.mArraysForReadWrite.Add(name, cal);

                    }
                }
                else
                {
                    // On a first request a read-only array is cached as an input, which later
                    // stops GetDefinition from defaulting it.
                    if (readOnly)
                    {
                        cal = this.GetCalArrayForRead(name);
                        this.mArraysForReadOnly.Add(name, cal);
                    }
                    else
                    {
                        cal = this.GetCalArrayForReadWrite(name);
                        if (!this.mArraysForReadWrite.ContainsKey(name))
                       {
                           this.mArraysForReadWrite.Add(name, cal);
                       }
                    }
                }
            }
            return cal;
        }

       #endregion
        #region copy from MxgBase class
        protected void RegionSelect(string regionName)
        {
            // this makes it easier if we need to make global changes
            // make sure we have the correct region in use
            this.mDut.WriteDevice("diag:region:sel?");
            // The select command is sent only when the instrument reports a different region, and
            // a 100 ms pause follows it.
            string region = this.mDut.ReadDevice();
            if (regionName != region)
            {
                this.mDut.WriteDevice(string.Format("diag:region:sel \"{0}\"", regionName));
                System.Threading.Thread.Sleep(100);
            }
        }

        protected void RegionWrite(string regionName, int regionIndex, double value)
        {
            RegionSelect(regionName);
            // Invariant culture keeps '.' as the decimal separator in the command, whatever the PC
            // locale.
            this.mDut.WriteDevice(string.Format(System.Globalization.CultureInfo.InvariantCulture, "diag:region:val {0},{1}", regionIndex, value));
        }

        protected double RegionRead(string regionName, int regionIndex)
        {
            RegionSelect(regionName);
            this.mDut.WriteDevice(string.Format(System.Globalization.CultureInfo.InvariantCulture, "diag:region:val? {0}", regionIndex));
            // The reply is parsed with invariant culture, to match how values are written.
            return Convert.ToDouble(this.mDut.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Signature that a method named on a resource file's first real line must have to replace
        /// RetrieveDefaultValues; it reads on from the given reader and returns the array map
        /// through the out parameter.
        /// </summary>
        private delegate void DefaultArraysDelegate(string resourceName, string currentLine, int currentLineNumber, System.IO.StreamReader reader, out System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> arrays);

        /// <summary>
        /// Signature of master-list override methods, called with the dependency, HWID and OF rev
        /// columns in that order; GreaterOrEqual and LessThan match it.
        /// </summary>
        private delegate bool HwDependencyEvaluatorDelegate(string hwDependency, string hwid, string ofRev);

        #endregion
    }
}
