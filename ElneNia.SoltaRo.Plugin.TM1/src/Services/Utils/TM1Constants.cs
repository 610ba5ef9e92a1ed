using ElneNia.SoltaRo.Plugin.TM1.Services.API.Model;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.Utils
{
    public static class TM1Constants
    {
        // Common SoltaRo prefixes
        public const string SoltaRoObjectPrefix = "}SoltaRo_";
        public const string SoltaRoServerObjectPrefix = "SoltaRo - ";

        // SoltaRo standard cube, dimension, parameter, and TI names
        public const string SoltaRoQueueJobIdDim = $"{SoltaRoObjectPrefix}_Queued Job Id";
        public const string SoltaRoQueueJobDetailsDim = $"{SoltaRoObjectPrefix}_Queued Job Details";

        public const string SoltaRoQueuedJobsCube = $"{SoltaRoObjectPrefix}_Queued Jobs";

        public const string SoltaRoQueuedJobServers = "Servers";
        public const string SoltaRoQueuedJobNotificationList = "Notification List";
        public const string SoltaRoQueuedJobParams = "Parameters";
        public const string SoltaRoQueuedJobReadyToRun = "ReadyToRun";
        public const string SoltaRoQueuedJobWorkspaceName = "Workspace Name";

        public const string SoltaRoAddQueuedJobTI = $"{SoltaRoServerObjectPrefix}Add Queued Job Sample";
        public const string SoltaRoAddQueuedJobForWorkspaceTI = $"{SoltaRoServerObjectPrefix}Add Queued Job For Workspace Sample";
        public const string SoltaRoRestAPIRunJobTI = $"{SoltaRoServerObjectPrefix}Rest API Run Job Sample 2.1";
        public const string SoltaRoRestAPIProcessInputTI = $"{SoltaRoServerObjectPrefix}Rest API Process Input";

        public static readonly IReadOnlyList<string> SoltaRoCubeList = new ReadOnlyCollection<string>(new List<string>
        {
            SoltaRoQueuedJobsCube
        });

        public static readonly IReadOnlyList<string> SoltaRoDimensionList = new ReadOnlyCollection<string>(new List<string>
        {
            SoltaRoQueueJobIdDim,
            SoltaRoQueueJobDetailsDim
        });

        public static readonly IReadOnlyList<string> SoltaRoDimensionListPollingOnly = new ReadOnlyCollection<string>(new List<string>
        {
            SoltaRoQueueJobIdDim,
            SoltaRoQueueJobDetailsDim
        });

        public static readonly IReadOnlyList<string> SoltaRoRestApiTIList = new ReadOnlyCollection<string>(new List<string>
        {
            SoltaRoRestAPIRunJobTI,
            SoltaRoRestAPIProcessInputTI
        });

        public static readonly IReadOnlyList<string> SoltaRoCubePollingTIList = new ReadOnlyCollection<string>(new List<string>
        {
            SoltaRoAddQueuedJobTI,
            SoltaRoAddQueuedJobForWorkspaceTI
        });

        public static readonly IReadOnlyDictionary<string, ProcessSerializationObject> SoltaRoTIDefinitions = new ReadOnlyDictionary<string, ProcessSerializationObject>(new Dictionary<string, ProcessSerializationObject>
        {
            {
                SoltaRoAddQueuedJobTI,
                new ProcessSerializationObject
                {
                    Name = SoltaRoAddQueuedJobTI,
                    PrologProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****

#==========================================================================================
# PROCESS
# SoltaRo - Add Queued Job Sample
#==========================================================================================
# © ElneNia - SoltaRo for Planning Analytics/TM1
# Dec 28, 2022
#
# PURPOSE: 
#  
#     THIS PROCESS CAN BE USED TO TRIGGER THE 
#               EXECUTION OF A REPORTWORQ JOB
#             WHEN THE REPORTWORQ SERVICE IS 
#    CONFIGURED TO MONITOR THE JOB QUEUE CUBE
#
#         THE PROCESS CREATES A AN ENTRY IN THE 
#       }REPORTWORQ__QUEUEDJOBS CUBE WHICH
#       IS MONITORED BY THE REPORTWORQ SERVER
#
# PARAMETERS: 
# pServer (String):TM1 Server Name.
# pJobDefinition (String): SoltaRo Job Definition.
# pNotificationEmail (String): Email address to send notifications.
# pReadyToRun (String): A flag to indicate that the job is ready for execution. 1 = Ready; 0 = Not Ready
#
# MODIFICATION HISTORY:
# Version 1.0: initial release as part of SoltaRo 4.3
# Version 1.1: updates with better error-checking in SoltaRo 5
#==========================================================================================


#Generates a unique ID for the Job Request
vJobId = STR(NOW, 5, 15);
sleep(1000);

cJobIdDimension = '" + SoltaRoQueueJobIdDim + @"';
cJobQueueCube = '" + SoltaRoQueuedJobsCube + @"';

# Check that SoltaRo Job ID + Queue Cube Exist

IF ( DIMENSIONEXISTS( cJobIdDimension ) = 0 );
  LOGOUTPUT( 'ERROR', 'Cannot find the required SoltaRo job Queue dimension: ' | cJobIdDimension );
  PROCESSERROR;
ENDIF;

IF ( CUBEEXISTS ( cJobQueueCube ) = 0 );
  LOGOUTPUT( 'ERROR', 'Cannot find the required SoltaRo job Queue cube: ' | cJobQueueCube );
  PROCESSERROR;
ENDIF;

#Add the unique ID to the Job ID dimension
DimensionElementInsertDirect(cJobIdDimension, '', vJobId , 'S');

#Add the Servers which will be used to execute the job
CellPutS(pServer, cJobQueueCube, vJobId, '" + SoltaRoQueuedJobServers + @"');

#Add the semi colon separated list of emails which should be notified on job completion
CellPutS(pNotificationEmail, cJobQueueCube, vJobId, '" + SoltaRoQueuedJobNotificationList + @"');

#Add the Job definition steps and parameters
CellPutS(pJobDefinition, cJobQueueCube, vJobId, '" + SoltaRoQueuedJobParams + @"');

#Set the ReadyToRun flag to 1 to signal the SoltaRo server that the job is ready for execution
CellPutN(pReadyToRun, cJobQueueCube, vJobId, '" + SoltaRoQueuedJobReadyToRun + @"');

",
                    MetadataProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    DataProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    EpilogProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    Parameters = new List<Parameter>
                    {
                        new Parameter
                        {
                            Name = "pServer",
                            Prompt = "TM1 Server Name",
                            Value = "Server Name",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pJobDefinition",
                            Prompt = "SoltaRo Job Definition",
                            Value = "Job Definition",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pNotificationEmail",
                            Prompt = "Email address to send notification",
                            Value = "noreply@email.com",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pReadyToRun",
                            Prompt = "Begin Running Job",
                            Value = 1,
                            Type = "Numeric"
                        }
                    }
                }
            },
            {
                SoltaRoAddQueuedJobForWorkspaceTI,
                new ProcessSerializationObject
                {
                    Name = SoltaRoAddQueuedJobForWorkspaceTI,
                    PrologProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****

#==========================================================================================
# PROCESS
# SoltaRo - Add Queued Job Sample
#==========================================================================================
# © ElneNia - SoltaRo for Planning Analytics/TM1
# Dec 28, 2022
#
# PURPOSE: 
#  
#     THIS PROCESS CAN BE USED TO TRIGGER THE 
#               EXECUTION OF A REPORTWORQ JOB
#             WHEN THE REPORTWORQ SERVICE IS 
#    CONFIGURED TO MONITOR THE JOB QUEUE CUBE
#
#         THE PROCESS CREATES A AN ENTRY IN THE 
#       }REPORTWORQ__QUEUEDJOBS CUBE WHICH
#       IS MONITORED BY THE REPORTWORQ SERVER
#
# PARAMETERS: 
# pServer (String):TM1 Server Name.
# pJobDefinition (String): SoltaRo Job Definition.
# pNotificationEmail (String): Email address to send notifications.
# pReadyToRun (String): A flag to indicate that the job is ready for execution. 1 = Ready; 0 = Not Ready
# pWorkspaceName (String): The name of the SoltaRo workspace for execution.
#
# MODIFICATION HISTORY:
# Version 1.0: initial release as part of SoltaRo 4.3
# Version 1.1: updates with better error-checking in SoltaRo 5
# Version 1.2: added support for SoltaRo workspaces
#==========================================================================================


#Generates a unique ID for the Job Request
vJobId = STR(NOW, 5, 15);
sleep(1000);

cJobIdDimension = '" + SoltaRoQueueJobIdDim + @"';
cJobQueueCube = '" + SoltaRoQueuedJobsCube + @"';

# Check that SoltaRo Job ID + Queue Cube Exist

IF ( DIMENSIONEXISTS( cJobIdDimension ) = 0 );
  LOGOUTPUT( 'ERROR', 'Cannot find the required SoltaRo job Queue dimension: ' | cJobIdDimension );
  PROCESSERROR;
ENDIF;

IF ( CUBEEXISTS ( cJobQueueCube ) = 0 );
  LOGOUTPUT( 'ERROR', 'Cannot find the required SoltaRo job Queue cube: ' | cJobQueueCube );
  PROCESSERROR;
ENDIF;

#Add the unique ID to the Job ID dimension
DimensionElementInsertDirect(cJobIdDimension, '', vJobId , 'S');

#Add the Servers which will be used to execute the job
CellPutS(pServer, cJobQueueCube, vJobId, '" + SoltaRoQueuedJobServers + @"');

#Add the semi colon separated list of emails which should be notified on job completion
CellPutS(pNotificationEmail, cJobQueueCube, vJobId, '" + SoltaRoQueuedJobNotificationList + @"');

#Add the Job definition steps and parameters
CellPutS(pJobDefinition, cJobQueueCube, vJobId, '" + SoltaRoQueuedJobParams + @"');

#Set the ReadyToRun flag to 1 to signal the SoltaRo server that the job is ready for execution
CellPutN(pReadyToRun, cJobQueueCube, vJobId, '" + SoltaRoQueuedJobReadyToRun + @"');

#Add the workspace that the job will run for. Omitting the workspace name will run the job for the default workspace
CellPutS(pWorkspaceName, cJobQueueCube, vJobId, '" + SoltaRoQueuedJobWorkspaceName + @"');

",
                    MetadataProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    DataProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    EpilogProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    Parameters = new List<Parameter>
                    {
                        new Parameter
                        {
                            Name = "pServer",
                            Prompt = "TM1 Server Name",
                            Value = "Server Name",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pJobDefinition",
                            Prompt = "SoltaRo Job Definition",
                            Value = "Job Definition",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pNotificationEmail",
                            Prompt = "Email address to send notification",
                            Value = "noreply@email.com",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pReadyToRun",
                            Prompt = "Begin Running Job",
                            Value = 1,
                            Type = "Numeric"
                        },
                        new Parameter
                        {
                            Name = "pWorkspaceName",
                            Prompt = "The SoltaRo environment being used",
                            Value = "Default Environment",
                            Type = "String"
                        }
                    }
                }
            },
            {
                SoltaRoRestAPIRunJobTI,
                new ProcessSerializationObject
                {
                    Name = SoltaRoRestAPIRunJobTI,
                    PrologProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****


#==========================================================================================
# PROCESS
# SoltaRo - Rest API Run Job Sample 2.1
#==========================================================================================
# © ElneNia - SoltaRo for Planning Analytics/TM1
# August 28, 2023
#
# PURPOSE: 
#
#    THIS PROCESS CAN BE USED TO RUN A JOB 
#           USING THE REPORTWORQ REST API
#
#    THE PROCESS CALLS A POWERSHELL SCRIPT
#          USING THE DEFINED PARAMETERS IN THIS TI 
#       AND SENDS A CALL TO THE REPORTWORQ SERVER
#             API FOR JOB EXECUTION
#
# PARAMETERS: 
# pApiUrl (String): Api endpoint for running a job from TI.
# pAccessToken (String): Access token required for API access.
# pServer (String):TM1 Server Name.
# pJobDefinition (String): SoltaRo Job Definition.
# pNotificationEmail (String): Email address to send notifications.
# pHoldForDelivery (String): Hold Jobs for Review before Distribution ( true/false )
#
# MODIFICATION HISTORY:
# Version 1.0: initial release as part of SoltaRo 4.3
# Version 1.1: Updated with Hold for Delivery parameter SoltaRo 5.0.0.47
# Version 1.2: Updated script location to reflect SoltaRo 5.0 changes
# Version 2.0: Updated script location to JSON based specification
# Version 2.1: Updated script to read from JSON specification file created by this process 
#
#==========================================================================================


############################
#              PATH SETTINGS
############################

#   SoltaRo Job Request Folder: 
#      This is the path where the job json request is written by this process, and then referenced in the call to 
#       RunApiJob.ps1 file that  will be used to call the SoltaRo Server API to run a job.
#   

JobRequestFolder = 'C:\SoltaRo Scripts\RunApiJobRequests\';

#   SoltaRo PowerShellScriptFileLocation : 
#      This is the path to the RunApiJob.ps1 file that will be used to call the SoltaRo Server API to run a job.
#   
#   Script files referenced below are installed here with all SoltaRo 5.0 Versions: 
#       C:\Program Files\SoltaRo\Versions\<Version-Folder>\Scripts
#       where <Version-Folder> is the installed release version folder, for instance v5.0.0.123
#      
#   Scripts should be copied to a different folder since the active SoltaRo version may change, for 
#       instance, by copying to a folder at the root of SoltaRo's installation location as shown below.
#          

PowerShellScriptFolder = 'C:\SoltaRo Scripts\';
PowerShellScriptFileLocation = PowerShellScriptFolder | 'RunApiJob.ps1';



#####################################
#            CHECK IF REQUIRED
#     POWERSHELL SCRIPT AND 
#        JOB REQUEST FOLDER
#                           EXIST
#####################################

IF ( FILEEXISTS( JobRequestFolder ) = 0 );

  LOGOUTPUT( 'ERROR', 'Cannot find the required SoltaRo job request folder at this location: ' | JobRequestFolder );
  PROCESSERROR;

ENDIF;

IF ( FILEEXISTS( PowerShellScriptFileLocation ) = 0 );

  LOGOUTPUT( 'ERROR', 'Cannot find the required SoltaRo RunJob.ps script at this location: ' | PowerShellScriptFileLocation );
  PROCESSERROR;

ENDIF;


#####################################
#   CHECK THAT THE COMMAND LINE 
#     VALUES CONTAIN NO QUOTES
#          OR LINE BREAKS
#####################################

sCommandLineValues = pAccessToken | pApiUrl | pTlsSecurity;

IF ( SCAN( '""', sCommandLineValues ) > 0 % SCAN( CHAR(13), sCommandLineValues ) > 0 % SCAN( CHAR(10), sCommandLineValues ) > 0 );

  LOGOUTPUT( 'ERROR', 'The API url, access token and Tls security values must not contain double quotes or line breaks.' );
  PROCESSERROR;

ENDIF;


#####################################
#      CONSTRUCT JOB REQUEST 
#      DETAILS IN THE REQUIRED 
#                 JSON FORMAT
#####################################

json = EXPAND(
'{
   ""name"": ""%pJobName%"",
   ""notification"": ""%pNotificationEmail%"",
   ""holdForDelivery"": %pHoldForDelivery%,
');

############################################################################
#   UNCOMMENT AND DUPLICATE PARAMETER TEMPLATES AS NEEDED
#              IF JOB EXECUTION REQUIRES PARAMETER OVERRIDES
#
#   Valid parameter types: list, subset, mdx, mdxrepeater
############################################################################

#########################
# List Parameter Template
#########################

#parameter1Name = 'MyParameterName';
#parameter1Value = 'MyParameterValue1;MyParameterValue2;MyParameterValue3';

#parameter1Type = 'list';
#parameter1Delimiter = ';';

#parameter1Json = EXPAND(
#'          {
#               ""type"": ""%parameter1Type%"",
#               ""name"": ""%parameter1Name%"",
#               ""delimiter"": ""%parameter1Delimiter%"",
#               ""value"": ""%parameter1Value%""
#            }'
#);

###########################
# Subset Parameter Template
###########################

#parameter2Type = 'subset';
#parameter2Name = 'MyParameterName';
#parameter2Subset = 'MyParameterSubset';
#parameter2Server = 'MyParameterServer';
#parameter2Dimension = 'MyParameterDimension';

#parameter2json = EXPAND(
#'          {
#               ""type"": ""%parameter2Type%"",
#               ""name"": ""%parameter2Name%"",
#               ""server"": ""%parameter2Server%"",
#               ""dimension"": ""%parameter2Dimension%"",
#               ""value"": ""%parameter2Subset%""
#            }'
#);

##########################
# MDX Parameter Template
##########################

#parameter3Type = 'mdx';
#parameter3Name = 'MyParameterName';
#parameter3Server = 'MyParameterServer';
#parameter3Dimension = 'MyParameterDimension';
#parameter3Alias = 'MyParameterAlias';
#parameter3Mdx = 'TM1SUBSETALL([' | parameter3Dimension | '])';

#parameter3json = EXPAND(
#'          {
#               ""type"": ""%parameter3Type%"",
#               ""name"": ""%parameter3Name%"",
#               ""server"": ""%parameter3Server%"",
#               ""dimension"": ""%parameter3Dimension%"",
#               ""alias"": ""%parameter3Alias%"",
#               ""value"": ""%parameter3Mdx%""
#            }'
#);


##################################
# MDX Repeater Parameter Template
##################################

#parameter4Type = 'mdxrepeater';
#parameter4Name = 'MyParameterName';
#parameter4Server = 'MyParameterServer';
#parameter4Dimension = 'MyParameterDimension';
#parameter4RepeatParameter = 'MyRepeatParameter';
#parameter4Alias = 'MyParameterAlias';
#parameter4Mdx = '[' | parameter4Dimension | '].[%ELEMENT%].Children';

#parameter4json = EXPAND(
#'          {
#               ""type"": ""%parameter4Type%"",
#               ""name"": ""%parameter4Name%"",
#               ""server"": ""%parameter4Server%"",
#               ""dimension"": ""%parameter4Dimension%"",
#               ""alias"": ""%parameter4Alias%"",
#               ""repeatParameter"": ""%parameter4RepeatParameter%"",
#               ""value"": ""%parameter4Mdx%""
#            }'
#);


##################################
# Combine Job Json with Parameter(s)
##################################

jsonParameters = 
'   ""parameters"": 
        [ 
#             ' | parameter1Json | ',
#             ' | parameter2Json | ',
#             ' | parameter3Json | ',
#             ' | parameter4Json | '
         ]
';

# Use an empty parameter override list if there are no overrides

json = json | 
            jsonParameters | '
}';


###################################################
# WRITE JOB REQUEST JSON TO TIMESTAMPED FILE
###################################################

# Prevent any leading or trailing quotes
OriginalQuoteCharacter = DatasourceASCIIQuoteCharacter;
DatasourceASCIIQuoteCharacter=' ';

# Replace any invalid file characters in the file path
sJobNameForFile = '';
sValidFileNameCharacters = '_- 1234567890abcdefghijklmnopqrstuvwxyz';
nCurrIdx = 1;
WHILE (nCurrIdx <= LONG(pJobName));
  sCurrChar = SUBST( pJobName, nCurrIdx, 1 );

  # Include characters in list above
  IF ( SCAN( LOWER( sCurrChar ), sValidFileNameCharacters ) > 0 );
     sJobNameForFile = sJobNameForFile | sCurrChar;
  ENDIF;

   # Switch forward and back slashes to underscores
   IF( sCurrChar @= '\' % sCurrChar @= '/' );
     sJobNameForFile = sJobNameForFile | '_';     
   ENDIF;
   nCurrIdx = nCurrIdx + 1;
END;

# Write out file json
JobSpecificationFile = JobRequestFolder | sJobNameForFile | '_Request_' | TIMST( NOW(), '\Y\m\d\h\i\s') | '.txt';
TextOutput( JobSpecificationFile, json );
DatasourceASCIIQuoteCharacter=OriginalQuoteCharacter;

",
                    MetadataProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    DataProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    EpilogProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****


#################################################
#  RUN POWERSHELL COMMAND TO EXECUTE JOB 
#                USING REPORTWORQ API
#################################################

CommandToRun = 'CMD /C PowerShell.exe -NonInteractive -File ""' |  PowerShellScriptFileLocation | '"" -token ""' | pAccessToken | '"" -url ""' |  pApiUrl | '"" -jobPath ""' | JobSpecificationFile | '"" -tlsSecurity ""' | pTlsSecurity | '"" > ""' | PowerShellScriptFolder | 'RunApiJob.log""';
ExecuteCommand(CommandToRun,1);
",
                    Parameters = new List<Parameter>{
                        new Parameter
                        {
                            Name = "pApiUrl",
                            Prompt = "Api endpoint for running a job from TI",
                            Value = "https://localhost:8400/api/v1/run",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pAccessToken",
                            Prompt = "Access token required for API access",
                            Value = "",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pJobName",
                            Prompt = "SoltaRo Job Path (MyFolder/MyJob or MyJob)",
                            Value = "",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pNotificationEmail",
                            Prompt = "Email address to send notification (optional)",
                            Value = "",
                            Type = "String"
                        },                        
                        new Parameter
                        {
                            Name = "pHoldForDelivery",
                            Prompt = "Hold Jobs for Review before Distribution (true/false)",
                            Value = "false",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pTlsSecurity",
                            Prompt = "Supported Tls security modes used to connect to SoltaRo",
                            Value = "Tls11,Tls12",
                            Type = "String"
                        }
                    }
                }
            },
            {
                SoltaRoRestAPIProcessInputTI,
                new ProcessSerializationObject
                {
                    Name = SoltaRoRestAPIProcessInputTI,
                    HasSecurityAccess = false,
                    PrologProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****


#==========================================================================================
# PROCESS
# SoltaRo - Rest API Run Process Input
#==========================================================================================
# © ElneNia - SoltaRo for Planning Analytics/TM1
# December 28, 2022
#
# PURPOSE: 
#
#    THIS PROCESS IS DESIGNED TO PROCESS FILES FOR 
#       WRITEBACK USING THE REPORTWORQ REST API
#                                              
#    THE PROCESS CALLS A POWERSHELL SCRIPT
#          USING THE DEFINED PARAMETERS IN THIS TI 
#       AND SENDS A CALL TO THE REPORTWORQ SERVER
#             TO TRIGGER THE PROCESS FILES ACTION
#
# PARAMETERS: 
# pApiUrl (String): Api endpoint for running a job from TI.
# pAccessToken (String): Access token required for API access.
#
# MODIFICATION HISTORY:
# Version 1.0: initial release as part of SoltaRo 4.3
# Version 1.1: Update script location to reflect SoltaRo 5.0 changes
#
#==========================================================================================


############################
#                 PATH SETTINGS
############################

#   SoltaRoPowerShellScriptFileLocation : 
#      This is the path to the ProcessInput.ps1 file that will be used to call the SoltaRo Server API 
#       to process any input files for Writeback.
#   
#   Script files referenced below are installed here with all SoltaRo 5.0 Versions: 
#       C:\Program Files\SoltaRo\Versions\<Version-Folder>\Scripts
#       where <Version-Folder> is the installed release version folder, for instance v5.0.0.123
#      
#   Scripts should be copied to a different folder since the active SoltaRo version may change, for 
#       instance, by copying to a folder at the root of SoltaRo's installation location as shown below.
#          

PowerShellScriptFileLocation = 'C:\Program Files\SoltaRo\Scripts\ProcessInput.ps1';

",
                    MetadataProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    DataProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****",
                    EpilogProcedure = @"
#****Begin: Generated Statements***
#****End: Generated Statements****



#####################################
#       CHECK TO SEE IF REQUIRED
#     POWERSHELL SCRIPT EXISTS
#####################################

IF ( FILEEXISTS( PowerShellScriptFileLocation ) = 0 );

  LOGOUTPUT( 'ERROR', 'Cannot find the required SoltaRo ProcessInput.ps script at this location: ' | PowerShellScriptFileLocation );
  PROCESSERROR;

ENDIF;


#####################################
#   CHECK THAT THE COMMAND LINE 
#     VALUES CONTAIN NO QUOTES
#          OR LINE BREAKS
#####################################

sCommandLineValues = pAccessToken | pApiUrl;

IF ( SCAN( '""', sCommandLineValues ) > 0 % SCAN( CHAR(13), sCommandLineValues ) > 0 % SCAN( CHAR(10), sCommandLineValues ) > 0 );

  LOGOUTPUT( 'ERROR', 'The API url and access token values must not contain double quotes or line breaks.' );
  PROCESSERROR;

ENDIF;


#####################################
#   CALLS THE REST API USING THE
#          POWERSHELL SCRIPT
#       PASSING THE PARAMETERS  
#          DEFINED PREVIOUSLY
#####################################

# A call to the PowerShell script ProcessInput.ps1 is required to pass the defined paramters to SoltaRo's REST API for job execution

ExecuteCommand('PowerShell -ExecutionPolicy Bypass -File ""' |  PowerShellScriptFileLocation | '"" -url ""' |  pApiUrl | '"" -token ""' | pAccessToken | '""',1);",
                    Parameters = new List<Parameter>{
                        new Parameter
                        {
                            Name = "pApiUrl",
                            Prompt = "Api endpoint for processing input from TI",
                            Value = "http://localhost:8400/server/v0/input/run",
                            Type = "String"
                        },
                        new Parameter
                        {
                            Name = "pAccessToken",
                            Prompt = "Access token required for API access",
                            Value = "",
                            Type = "String"
                        }
                    }
                }
            }
        });

        public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> SoltaRoCubeDefinitions = new ReadOnlyDictionary<string, IReadOnlyList<string>>(
            new Dictionary<string, IReadOnlyList<string>>
            {
                {
                    SoltaRoQueuedJobsCube,
                    new ReadOnlyCollection<string>(
                        new List<string>
                        {
                            SoltaRoQueueJobIdDim,
                            SoltaRoQueueJobDetailsDim
                        }
                    )
                }
            }
        );

        public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> SoltaRoCubeDefinitionsPollingOnly = new ReadOnlyDictionary<string, IReadOnlyList<string>>(
            new Dictionary<string, IReadOnlyList<string>>
            {
            {
                SoltaRoQueuedJobsCube,
                new ReadOnlyCollection<string>(
                    new List<string>
                    {
                        SoltaRoQueueJobIdDim,
                        SoltaRoQueueJobDetailsDim
                    }
                )
            }
            }
        );

        #region SoltaRo Dimension Definitions

        public static readonly IReadOnlyDictionary<string, IReadOnlyList<KeyValuePair<string, PAMemberTypes>>> SoltaRoDimensionDefinitions = new ReadOnlyDictionary<string, IReadOnlyList<KeyValuePair<string, PAMemberTypes>>>(
            new Dictionary<string, IReadOnlyList<KeyValuePair<string, PAMemberTypes>>>
            {
                {
                    SoltaRoQueueJobIdDim,
                    new ReadOnlyCollection<KeyValuePair<string, PAMemberTypes>>(
                        new List<KeyValuePair<string, PAMemberTypes>>()
                    )
                },
                {
                    SoltaRoQueueJobDetailsDim,
                    new ReadOnlyCollection<KeyValuePair<string, PAMemberTypes>>(
                        new List<KeyValuePair<string, PAMemberTypes>>
                        {
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobServers, PAMemberTypes.String),
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobParams, PAMemberTypes.String),
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobNotificationList, PAMemberTypes.String),
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobReadyToRun, PAMemberTypes.Simple),
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobWorkspaceName, PAMemberTypes.String)
                        }
                    )
                }
            }
        );

        public static readonly IReadOnlyDictionary<string, IReadOnlyList<KeyValuePair<string, PAMemberTypes>>> SoltaRoDimensionDefinitionsPollingOnly = new ReadOnlyDictionary<string, IReadOnlyList<KeyValuePair<string, PAMemberTypes>>>(
            new Dictionary<string, IReadOnlyList<KeyValuePair<string, PAMemberTypes>>>
            {
                {
                SoltaRoQueueJobIdDim,
                new ReadOnlyCollection<KeyValuePair<string, PAMemberTypes>>(
                    new List<KeyValuePair<string, PAMemberTypes>>()
                )
                },
                {
                    SoltaRoQueueJobDetailsDim,
                    new ReadOnlyCollection<KeyValuePair<string, PAMemberTypes>>(
                        new List<KeyValuePair<string, PAMemberTypes>>
                        {
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobServers, PAMemberTypes.String),
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobParams, PAMemberTypes.String),
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobNotificationList, PAMemberTypes.String),
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobReadyToRun, PAMemberTypes.Simple),
                            new KeyValuePair<string, PAMemberTypes>(SoltaRoQueuedJobWorkspaceName, PAMemberTypes.String)
                        }
                    )
                }
            }
        );

        #endregion SoltaRoDimensionDefinitions
    }
}
