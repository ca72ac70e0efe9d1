using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Eto.Forms;
using System.Linq;
using Serilog;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml.Linq;
using Eto.Drawing;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.UI;
using System.Net.Http;
using System.Net;
using System.Text;
using Valvavex;
using SpacePortRhino7.Commands;
using SpacePortRhino7;




namespace SpacePortRhino7.Commands
{
    public class ValvavexRhinoExport : Rhino.Commands.Command
    {
        //All common references across the different classes will live here to be passed into their constructors
        private MainUI MainWindow; // ui
        private SFApi API; // api functionality
        private ProjectDetails projectDetails; // scene name, scene lat/long, etc.
        private List<ComboBoxItemJSONArray<JArray>> CompanyItemList;
        private List<Scene> scenes; //holds the scenes in memory for current session
        private bool _isUserLoggedIn = false;


        private Valvavex.AppLogger apiLogger = new Valvavex.AppLogger();
        private Valvavex.AppLogger exportLogger = new Valvavex.AppLogger();


        public ValvavexRhinoExport()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static ValvavexRhinoExport Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "ValvavexExport";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            MainWindow = new MainUI(); //instantiated when the RunCommand method is called to ensure it's a fresh UI window
            API = new SFApi();
            projectDetails = new ProjectDetails();
            CompanyItemList = new List<ComboBoxItemJSONArray<JArray>>();
            scenes = new List<Scene>();

            AddMainWindowEvents();
            Initialize();
            MainWindow.DisplayUI();
            return Result.Success;

        }

        //adds all the events to the main window controls, this is called in the RunCommand method
        private void AddMainWindowEvents()
        {
            MainWindow.btnLogin.Click += async (sender, e) => { await Login(); };
            MainWindow.btnLogout.Click += async (sender, e) => { await Logout(); };
            MainWindow.cboCompany.SelectedValueChanged += (sender, e) => { OnCboCompanyValueChanged(); };
            MainWindow.cboExistingScenes.SelectedValueChanged += (sender, e) => { OnCboScenesValueChanged(); };
            MainWindow.btnSelectScene.Click += (sender, e) => { OnBtnSelectSceneClick(); };
            MainWindow.btnCreateScene.Click += (sender, e) => { OnBtnCreateSceneClick(); };
            MainWindow.btnExport.Click += async (sender, e) => { await OnBtnExportClickedAsync(); };
            MainWindow.btnCreateBBox.Click += (sender, e) => { OnCreateBBoxButtonClicked(); };
            MainWindow.chkApplyGlobalUVW.CheckedChanged += (sender, e) => { OnChkApplyGlobalUVWChanged(); };
            MainWindow.btnRefreshModelName.Click += (sender, e) => { MainWindow.UpdateModelName(GetCurrentRhinoFileName()); };
            MainWindow.btnProcessScene.Click += async (sender, e) => { await OnBtnPublishSceneClick(); };

        }


        //initialization method to set up the paths and other necessary settings
        private async Task Initialize()
        {
            InitializePaths();
            InitializeLogging();
            CheckAndCreateDirectory(API.LocalPath);
            LoadAuthenticationPersistence();
            if (!string.IsNullOrEmpty(MainWindow.txtEmail.Text) && !string.IsNullOrEmpty(MainWindow.pwbPassword.Text))
            {
                await AttemptAutomaticLogin();
            }
        }


        //setup up local paths to use throughout the plugin lifecycle
        private void InitializePaths()
        {
            API.LocalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ValvaVex");
            API.LogPath = Path.Combine(API.LocalPath, "Logs");
        }

        //setup a logger to save locally when there's issues with the plugin and when used by techsupport
        // This method initializes logging. The log file is created in the specified directory with a name based on the current date and time.
        private void InitializeLogging()
        {
            string timestamp = $"Apilog_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";
            apiLogger.Initialize(Path.Combine(API.LogPath, timestamp));
            apiLogger.Debug("LocalPath: " + API.LocalPath);
        }

        //helper function to check for and create a directory if it doesn't exist
        private bool CheckAndCreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                apiLogger.Debug($"Created directory at {path}");
                return true;
            }
            apiLogger.Debug($"Directory already exists at {path}");
            return false;
        }

        //setup for the email login persistence feature
        private void LoadAuthenticationPersistence()
        {
            if (File.Exists(Path.Combine(API.LocalPath, "SFAuthSave.xml")))
            {
                LoadAuthSaveData();
                MainWindow.chkRememberMe.Checked = true;
            }
        }

        private async Task AttemptAutomaticLogin()
        {
            if (!string.IsNullOrEmpty(MainWindow.txtEmail.Text) && !string.IsNullOrEmpty(MainWindow.pwbPassword.Text))
            {
                _isUserLoggedIn = await Login();
            }
        }

        //load user email and password from a xml file if the remember me feature is enabled
        private void LoadAuthSaveData()
        {
            IEnumerable<XElement> pid = XElement.Load(API.LocalPath + "\\SFAuthSave.xml").Elements();
            foreach (XElement eMail in pid)
            {
                MainWindow.txtEmail.Text = API.Decrypt(eMail.Element("Email").Value);
            }
            foreach (XElement pw in pid)
            {
                MainWindow.pwbPassword.Text = API.Decrypt(pw.Element("Password").Value);
            }
        }


        private async Task<bool> AuthenticateUser(string email, string password)
        {
            string getTenantsUri = ApiEndpoints.BaseUrl + ApiEndpoints.Tenants + email;

            try
            {
                JArray jsonTenant = await API.GetJArrayAsync(getTenantsUri, apiLogger);
                apiLogger.Debug("Tenant JSON: " + jsonTenant?.ToString());

                if (jsonTenant.Count > 0)
                {
                    var singleTenant = (JObject)jsonTenant[0];
                    API.ChosenSubdomain = singleTenant.SelectToken("subdomain").ToString();
                    API.PickedCompany = true;
                    var loginSuccessful = await SelectCompanyAsync(email, password, apiLogger);

                    if (loginSuccessful)
                    {
                        MainWindow.UpdateUISuccessfulLogin(email);
                    }
                    else
                    {
                        MainWindow.UpdateUIFailedLogin();
                    }
                    return loginSuccessful;
                }
                else
                {
                    MainWindow.UpdateUIFailedLogin();
                    return false;
                }
            }
            catch (Exception ex)
            {
                apiLogger.Error("Error occurred when trying to login: " + ex.Message);
                return false;
            }
        }


        // Attempts to log in with user-provided credentials
        private async Task<bool> PerformLoginProcess()
        {
            string email = MainWindow.txtEmail.Text.Trim();
            string password = MainWindow.pwbPassword.Text.Trim(); //user entered password

            //perform client side validation of the email address before using it to login
            if (!API.IsValidEmail(email))
            {
                MainWindow.UpdateUIInvalidEmail();
                return false;
            }

            API.SetUserEmail(email);
            API.SetUserPassword(password);

            return await AuthenticateUser(email, password);
        }


        //main controller for the login process, checks the internet connection before logging in
        private async Task<bool> Login()
        {
            if (!API.IsConnectedToInternet())
            {
                apiLogger.Error("No internet connection detected.");
                MainWindow.DisplayWarning("Please connect to the internet and try again.");
                return false;
            }

            bool loginSuccessful = await PerformLoginProcess();
            if (loginSuccessful)
            {
                //if the user login is successful, update the cache current user logged in to the xml
                if (MainWindow.chkRememberMe.Checked == true)
                {
                    API.WriteAuthSaveData(MainWindow.txtEmail.Text, MainWindow.pwbPassword.Text);
                }
            }
            return loginSuccessful;
        }


        // Function to handle logout by calling delete on the API
        private async Task Logout()
        {

            string user_email = API.GetUserEmail();
            string user_token = API.GetChosenToken();

            //check to make sure the user is logged in first and their email etc. is available
            if (!string.IsNullOrEmpty(user_email) && !string.IsNullOrEmpty(API.GetChosenToken()))
            {

                string logouturi = "https://" + API.ChosenSubdomain
                    + "." + ApiEndpoints.SfUrl
                    + ApiEndpoints.Logout;

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Token", "token=" + user_token + ", email=" + user_email);

                try
                {
                    HttpResponseMessage response = Task.Run(() => client.DeleteAsync(logouturi)).Result;

                    if (response.IsSuccessStatusCode)
                    {
                        RhinoApp.WriteLine("Logged out successfully.");
                        MainWindow.UpdateUISuccessfulLogout();
                    }
                    else
                    {
                        RhinoApp.WriteLine($"Failed to logout: {response.StatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("An error occurred during logout: " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("Cannot logout because the user's email or token is missing.");
            }
        }




        // Function to select a company and authorise for company specific content
        public async Task<bool> SelectCompanyAsync(string email, string password, Valvavex.AppLogger apiLogger)
        {
            if (API.PickedCompany)
            {
                var encodedEmail = WebUtility.UrlEncode(email);
                var encodedPassword = WebUtility.UrlEncode(password);

                var SFTokenUri = "https://" + API.ChosenSubdomain
                    + "." + ApiEndpoints.SfUrl
                    + ApiEndpoints.Auth;
                var credentials = new StringContent("email=" + encodedEmail + "&"
                    + "password=" + encodedPassword, Encoding.UTF8, "application/x-www-form-urlencoded");

                JObject authResponse = await API.PostAsync(SFTokenUri, credentials);
                apiLogger.Debug("Response: " + (authResponse == null ? "none" : "received"));

                if (authResponse != null)
                {
                    string pluginAuthToken = authResponse.SelectToken("plugin_auth_token").ToString(); //extract plugin_auth token from my response
                    API.SetChosenToken(pluginAuthToken); //save to this project's info for future api calls
                    API.authResponse = authResponse;

                    var scenes_array = await API.GetScenes(authResponse);

                    scenes.Clear(); //clear the list of scenes before adding new ones
                    foreach (JObject scene in scenes_array)
                    {
                        string scene_name = scene["name"].ToString(); //extract scene name from result to list
                        int scene_id = Convert.ToInt32(scene["id"].ToString()); //extract scene id from result to list
                        bool is_published = Convert.ToBoolean(scene["scene_published"].ToString()); //have we sent this scene for processing already
                        scenes.Add(new Scene(scene_name, scene_id, is_published));
                    }
                    //update the list of scenes in the UI
                    MainWindow.cboExistingScenes.DataStore = scenes.Select(s => s.Name).ToList();

                    _isUserLoggedIn = true;

                    return true;
                }
                else
                {
                    apiLogger.Error("Failed to authenticate");
                    _isUserLoggedIn = false;
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


        //handle the subdomain(company) selection from the UI
        private void OnCboCompanyValueChanged()
        {
            if (MainWindow.cboCompany.Items.Count > 0)
            {
                API.ChosenItem = CompanyItemList[MainWindow.cboCompany.SelectedIndex].ValueMember;
                API.PickedCompany = true;

                var jsonObj = (JObject)API.ChosenItem[0];
                API.ChosenSubdomain = jsonObj.SelectToken("subdomain").ToString();

                Console.WriteLine(API.ChosenSubdomain);
            }
        }


        ////Handle scene selection from the UI
        private void OnCboScenesValueChanged()
        {
            MainWindow.btnSelectScene.Visible = true;
            MainWindow.btnCreateScene.Visible = false;
            MainWindow.txtNewSceneName.Text = string.Empty;

            string selectedSceneName = MainWindow.cboExistingScenes.SelectedValue?.ToString() ?? string.Empty;
            if (selectedSceneName != string.Empty)
            {
                var sceneId = scenes.Find(s => s.Name == selectedSceneName).ID;
                API.SetChosenSceneId(sceneId);
            }
        }


        //Export the scene to ValvaVex
        public async Task OnBtnExportClickedAsync()
        {
            MainWindow.UpdateUIBeforeExport();


            //check to see if the scene has already been processed, when it's published it can't be overwritten
            if (scenes.Find(s => s.Name == projectDetails.SceneName).IsPublished)
            {
                MainWindow.UpdateStatusLabel("This scene has already been published, please create a new scene to export to.", UIColors.Red);
                return;
            }

            var doc = RhinoDoc.ActiveDoc;

            MainWindow.UpdateStatusLabel("Check texture resolutions, please wait...");
            List<string> Textures = GetTextures(doc); //this can be a slow operation since it's trying to fetch all the texture sizes

            if (CheckTextureSize(Textures))
            {
                MainWindow.UpdateStatusLabel("This model has textures that are larger than 16384x16384, please lower the resolution of each texture before resubmitting.", UIColors.Red);
                MainWindow.UpdateUIAfterFailedExport();
                return;
            }

            var scene_dimensions = RhinoUnits.GetSceneBoundaryDimensions();

            //update the project details with the current model name and size in cm
            projectDetails.ClientName = IOHandling.sanitizeString(API.ChosenSubdomain ?? "NoClient");
            projectDetails.ModelName = IOHandling.sanitizeString(MainWindow.txtModelName.Text);
            projectDetails.ModelSize = scene_dimensions;

            //update the location from the to the location in the textbox fields
            projectDetails.Longitude = MainWindow.txtLongitude.Text;
            projectDetails.Latitude = MainWindow.txtLatitude.Text;

            //check the scene boundary size is within limits
            bool checkSceneBoundary = CheckSceneBoundingBox(projectDetails, scene_dimensions);

            //export settings needs the updated projectDetails model name, so it's created after that check but before the export
            ExportSettings exportSettings = new ExportSettings(projectDetails);
            //we don't want to proceed with the export if the scene boundary is too large
            if (!checkSceneBoundary)
            {
                return;
            }

            exportLogger.Initialize(exportSettings.export_log_path);

            //check if any objects are too high poly and disallow the export if so
            if (global::SpacePortRhino7.Utilities.CheckMeshes.hasBigMeshes(doc))
            {
                MainWindow.UpdateStatusLabel("Some objects have too many vertices. They have been selected in the viewport. Please simplify them before exporting.", UIColors.Red);
                foreach (RhinoObject obj in global::SpacePortRhino7.Utilities.CheckMeshes.GetHighPolyObjects())
                {
                    obj.Select(true);
                    exportLogger.Information(String.Format("Object: {0} has too many vertices, please simplify", obj.Id));
                }
                doc.Views.Redraw();
                return;
            }

            projectDetails.ChunkSize = MainWindow.sldrChunkAmount.Value;
            var useInstancing = MainWindow.chkUseInstances.Checked.GetValueOrDefault();
            string exportError = null;

            try
            {
                await PerformFileOperations(exportSettings, projectDetails, doc, useInstancing);

                // Only upload files if in online mode
                if (!MainWindow.offlineMode)
                {
                    MainWindow.UpdateStatusMessage("Uploading model, please wait...");

                    //upload files to ValvaVex, this is the last step in the export process
                    await SFExport.UploadSceneFilesAsync(exportSettings, projectDetails, API, exportLogger);
                    MainWindow.UpdateStatusLabel("Upload Finished.");
                }
                else
                {
                    MainWindow.UpdateStatusLabel("Export Finished.");
                }
            }
            catch (Exception ex)
            {
                exportError = ex.Message;
                MainWindow.DisplayError("Error during export: " + ex.Message);
            }
            finally
            {
                //if the usd file isn't created, all the other steps fail, so we check for it after the reporting
                if (!File.Exists(exportSettings.UsdFilePath))
                {
                    Rhino.UI.Dialogs.ShowMessage("Failed to export USD file, please try restarting Rhino and unchecking 'Use Layer names as materials'", "Error", ShowMessageButton.OK, ShowMessageIcon.Error);
                    RhinoApp.InvokeOnUiThread(new Action(() => StatusBar.HideProgressMeter()));
                }

                //update the UI with the missing textures list, put the missing textures in the first position in the list
                projectDetails.MissingTextures.Insert(0, "Missing Textures:");
                MainWindow.missingTexturesList.DataStore = projectDetails.MissingTextures;
                int missingTexturesCount = projectDetails.MissingTextures.Count;

                exportLogger.Information(String.Format("Export finished with {0} missing textures.", missingTexturesCount));

                MainWindow.UpdateUIAfterExport(missingTexturesCount);
                if (exportError != null)
                {
                    MainWindow.UpdateStatusLabel("Error during export: " + exportError, UIColors.Red); //not "Upload Finished."
                }
            }
            doc.Views.Redraw();
        }

        private async Task OnBtnPublishSceneClick()
        {
            // Check if in offline mode and display a warning
            if (MainWindow.offlineMode)
            {
                MainWindow.UpdateStatusLabel("Cannot process the scene in offline mode.", UIColors.Red);
                return;
            }

            // Check if the scene has already been published
            if (scenes.Find(s => s.Name == projectDetails.SceneName).IsPublished)
            {
                MainWindow.UpdateStatusLabel("This scene has already been sent for processing.");
                return;
            }

            int sceneId = API.GetChosenSceneId();
            string userToken = API.GetChosenToken();
            string userEmail = API.GetUserEmail();

            bool publishSuccess = await API.PublishSceneAsync(sceneId, userToken, userEmail);

            if (publishSuccess)
            {
                string statusMessage = "Scene has been sent for processing. Please view the link below to check the status";
                RhinoApp.WriteLine(statusMessage);
                MainWindow.UpdateStatusMessage(statusMessage);
                
                // Update the scene as published
                scenes.Find(s => s.Name == projectDetails.SceneName).IsPublished = true;

                // Link to the company's scenes on the portal, shown as feedback
                string portalUrl = "https://" + API.ChosenSubdomain + ".portal.example/scenes";
                MainWindow.UpdateUIAfterProcessingScene(portalUrl);
            }
            else
            {
                Console.WriteLine("Failed to send the scene for processing.");
            }
        }


        // Checks the scene boundary to ensure it meets the required dimensions
        private bool CheckSceneBoundingBox(ProjectDetails projectDetails, Tuple<double, double> scene_dimensions)
        {
            bool checkSize = false;

            var rhinoUnits = RhinoDoc.ActiveDoc.ModelUnitSystem;


            // Check if the scene dimensions meet the size requirements before export
            if (scene_dimensions.Item1 <= projectDetails.max_allowed_scene_size && scene_dimensions.Item2 <= projectDetails.max_allowed_scene_size)
            {
                checkSize = true;
            }
            else
            {
                // Check the bounding box layer for size and apply changes if necessary
                Tuple<double, double> boundingBoxDimensions = GetBoundingBoxDimensionsFromLayer("SF_BoundingBox");
                if (boundingBoxDimensions != null)
                {
                    if (boundingBoxDimensions.Item1 <= projectDetails.max_allowed_scene_size && boundingBoxDimensions.Item2 <= projectDetails.max_allowed_scene_size)
                    {
                        checkSize = true;
                        projectDetails.ModelSize = boundingBoxDimensions;
                    }
                    else
                    {
                        // Bounding box is present but too large
                        string warningMessage = $"Warning: The current boundary box exceeds {(projectDetails.max_allowed_scene_size / 100.0)}" +
                            $" meters in width or length. Please create and select a boundary box or make the scene smaller. " +
                                                $"Bounding Box Width: {boundingBoxDimensions.Item1 / 100.0} meters, Length: {boundingBoxDimensions.Item2 / 100.0} meters";
                        MainWindow.DisplayWarning(warningMessage);
                        MainWindow.btnCreateBBox.Enabled = true;
                        MainWindow.btnCreateBBox.Visible = true;

                    }
                }
                else
                {
                    // Bounding box layer is not present
                    string warningMessage = $"Warning: The scene boundary exceeds {(projectDetails.max_allowed_scene_size / 100.0)} meters in width or length. " +
                        $"Please create and select a boundary box or make the scene smaller. " +
                                            $"Scene Width: {scene_dimensions.Item1 / 100.0} meters, " +
                                            $"Length: {scene_dimensions.Item2 / 100.0} meters. Scene Units: {rhinoUnits}";
                    MainWindow.DisplayWarning(warningMessage);
                    MainWindow.btnCreateBBox.Enabled = true;
                    MainWindow.btnCreateBBox.Visible = true;
                }
            }
            return checkSize;
        }




        private async Task PerformFileOperations(ExportSettings exportSettings, ProjectDetails projectDetails, RhinoDoc doc, bool useInstancing)
        {
            SetupDirectoriesAndFiles(exportSettings, projectDetails);

            exportLogger.Information("Export Started");

            exportLogger.Debug("Colllect all the material names and properties and return any missing textures");

            var myRhinoMaterials = new RhinoMaterials();
            myRhinoMaterials.ProcessRhinoMaterials(doc, MainWindow.lblStatus, projectDetails, exportSettings);

            exportLogger.Debug("PRM Initialised");

            // Because the method modifies the objects content (like a reference type), we use the same instance at the end of that
            // Other alternatives would have been doing it all inline, or having a switch statement
            exportSettings = myRhinoMaterials.myExportSettings;
            projectDetails = myRhinoMaterials.myProjectDetails;

            // Save the current Rhino file if the user has selected this option
            if (!MainWindow.offlineMode)
            {
                //if the save rhino file checkbox is checked, the file will be uploaded to ValvaVex
                if (MainWindow.chkSaveRhinoFile.Checked == true)
                {
                    exportLogger.Debug("Saving the current Rhino file to disk");

                    MainWindow.UpdateStatusLabel("Saving Rhino File, please wait...");
                    SFExport.saveRhinoFile(exportSettings);
                }


                //save all the textures that Rhino uses to the SF directory
                exportLogger.Debug("Saving all the textures to a zip file");

                MainWindow.UpdateStatusLabel("Archiving textures");
                SFExport.zipTextures(exportSettings, projectDetails);

                //save the materials used by Rhino as a json file to SF directory

                MainWindow.UpdateStatusLabel("Saving materials json");
                SFExport.saveMaterialsJson(exportSettings, projectDetails);

                MainWindow.UpdateStatusLabel("Saving project information json");
                SFExport.saveProjectInfoJson(exportSettings, projectDetails);
            }

            //sets the current display mode to shaded for the export.
            //this avoids "globalOpacity = 0" issues from USD.NET caused by our semi transparent texture planes

            var currentDisplayMode = GetCurrentDisplayMode(doc);
            SetViewportDisplayMode(doc, "Shaded");

            exportLogger.Information("Saving USD file.");

            MainWindow.UpdateStatusLabel("Saving USD File, please wait...");
            try
            {
                await SFExport.saveUsdFile(projectDetails.ModelName, exportSettings, doc, useInstancing, myRhinoMaterials.mySFMaterials, exportLogger);

            }
            catch (Exception e)
            {
                exportLogger.Error("An error occurred during USD export: " + e.Message);

                MainWindow.DisplayError("Error during USD export: " + e.Message);
                SetViewportDisplayMode(doc, currentDisplayMode);
                throw; //nothing is archived or uploaded without the USD file
            }

            //after the USD file is saved, archive all the materialX files to a zip folder and store it in the SF directory
            exportLogger.Debug("Saving the materialX files to a zip file");
            MainWindow.UpdateStatusLabel("Archiving MaterialX files");
            SFExport.zipMaterialXFiles(exportSettings);

            //now that the USD export is finished, reset the view back to the original display mode

            SetViewportDisplayMode(doc, currentDisplayMode);

            IOHandling.ClearDirectory(exportSettings.USDLayersDirectory);
            exportLogger.Debug("Successfully exported the model.");
            MainWindow.UpdateStatusLabel("Finished exporting.");
            exportLogger.Debug("Optimising SfDirectory structure.");

            //assuming the optimised file has been created, replace the original file with the optimised one
            OptimiseDirFiles(exportSettings.SfDirectory);
            exportLogger.CloseAndFlush();

            // Skip archiving if in offline mode
            if (!MainWindow.offlineMode)
            {
                MainWindow.UpdateStatusMessage("Archiving Model");
                SFExport.saveFinalZip(exportSettings, projectDetails, MainWindow.chkSaveRhinoFile.Checked.GetValueOrDefault(), useInstancing);
            }
        }

        //handles common setup for directories and KVPs
        private void SetupDirectoriesAndFiles(ExportSettings exportSettings, ProjectDetails projectDetails)
        {
            //if this scene name has been saved to before, clear the existing directory
            if (System.IO.Directory.Exists(exportSettings.SfDirectory))
            {
                IOHandling.ClearDirectory(exportSettings.SfDirectory);
            }
            else
            {
                System.IO.Directory.CreateDirectory(exportSettings.SfDirectory);
            }

            System.IO.Directory.CreateDirectory(exportSettings.USDLayersDirectory);
            System.IO.Directory.CreateDirectory(exportSettings.MaterialXDirectory);
            System.IO.Directory.CreateDirectory(exportSettings.MaterialXDirectory + "/Textures");

            System.IO.Directory.CreateDirectory(exportSettings.USDLayersDirectory + "/Materials/Textures");

            exportLogger.Initialize(exportSettings.export_log_path);
        }



        //Handle the scene selection button from the UI
        private void OnBtnSelectSceneClick()
        {
            MainWindow.resetStatusLabel();
            string selectedSceneName = MainWindow.cboExistingScenes.SelectedValue?.ToString() ?? string.Empty;
            if (selectedSceneName != string.Empty)
            {
                string rhinoFileName = IOHandling.sanitizeString(GetCurrentRhinoFileName());
                projectDetails.SceneName = selectedSceneName;

                MainWindow.UpdateUIAfterSceneSelected(rhinoFileName);

            }
            else
            {
                MainWindow.DisplayWarning("Please select a scene.");
            }
        }

        //Handle the scene creation button from the UI
        private async void OnBtnCreateSceneClick()
        {
            MainWindow.resetStatusLabel();
            string newSceneName = IOHandling.sanitizeString(MainWindow.txtNewSceneName.Text);

            // Check for duplicate scene names
            bool sceneExists = false;
            foreach (var item in MainWindow.cboExistingScenes.DataStore)
            {
                if (item.ToString() == newSceneName)
                {
                    sceneExists = true;
                    break;
                }
            }

            if (sceneExists)
            {
                MainWindow.UpdateStatusLabel("A scene with that name already exists.", UIColors.Red);
                return;
            }

            // Check for empty scene name
            if (newSceneName == string.Empty)
            {
                MainWindow.DisplayWarning("Please enter a new scene name.");
                return;
            }

            string sceneLat = MainWindow.txtLatitude.Text ?? string.Empty;
            string sceneLon = MainWindow.txtLongitude.Text ?? string.Empty;

            try
            {
                var jsonSceneObj = await API.CreateSceneAsync(newSceneName, sceneLat, sceneLon);
                int new_sceneId = Convert.ToInt32(jsonSceneObj.SelectToken("id").ToString());
                API.SetChosenSceneId(new_sceneId);

                // Update the UI and data structures
                scenes.Add(new Scene(newSceneName, new_sceneId, false));
                projectDetails.SceneName = newSceneName;

                MainWindow.cboExistingScenes.DataStore = scenes.Select(s => s.Name).ToList();
                MainWindow.cboExistingScenes.SelectedIndex = scenes.FindIndex(s => s.Name == newSceneName);

                // Update the UI after scene selection
                string rhinoFileName = IOHandling.sanitizeString(GetCurrentRhinoFileName());
                MainWindow.UpdateUIAfterSceneSelected(rhinoFileName);
            }
            catch (Exception ex)
            {
                MainWindow.DisplayWarning("An error occurred: " + ex.Message);
            }
        }

        public void FillCombobox(JArray JSONArray, string DisplayNameKey)
        {
            MainWindow.cboCompany.Items.Clear();
            CompanyItemList.Clear();

            foreach (JObject jsonObj in JSONArray)
            {
                ComboBoxItemJSONArray<JArray> newItem = new ComboBoxItemJSONArray<JArray>();
                newItem.DisplayMember = jsonObj.GetValue(DisplayNameKey).ToString();
                newItem.ValueMember = new JArray(jsonObj); //this company alone, read as [0] when it is picked
                CompanyItemList.Add(newItem);
                MainWindow.cboCompany.Items.Add(newItem.DisplayMember);
            }
            MainWindow.cboCompany.SelectedIndex = 0;
        }

        //helper function to get the current Rhino file name
        private string GetCurrentRhinoFileName()
        {
            string filePath = RhinoDoc.ActiveDoc.Path;
            if (!string.IsNullOrEmpty(filePath))
            {
                return Path.GetFileNameWithoutExtension(filePath);
            }
            else
            {
                return "Untitled";
            }
        }

        private Tuple<double, double> GetBoundingBoxDimensionsFromLayer(string layerName)
        {
            var doc = RhinoDoc.ActiveDoc;
            var bBoxLayer = doc.Layers.FindName(layerName);
            if (bBoxLayer != null)
            {
                var bBoxObjs = doc.Objects.FindByLayer(bBoxLayer);
                if (bBoxObjs != null && bBoxObjs.Length > 0)
                {
                    return RhinoUnits.GetDimensionsInCentimeters(bBoxObjs[0].Geometry.GetBoundingBox(false));
                }
            }
            return null;
        }

        //replaces the exported USD file with the optimised one, SF_Export.usd
        public static void OptimiseDirFiles(string directoryPath)
        {
            string exportFilePath = Path.Combine(directoryPath, "SF_Export.usd");
            string optimisedFilePath = Path.Combine(directoryPath, "SF_Export_Optimised.usd");

            if (File.Exists(exportFilePath))
            {
                // Delete the original file if it exists
                File.Delete(exportFilePath);
            }
            if (File.Exists(optimisedFilePath))
            {
                // Rename the optimised file to be the new original
                File.Move(optimisedFilePath, exportFilePath);

            }
            else
            {
                RhinoApp.WriteLine("Optimised file does not exist.");
            }
        }
        private void DeleteObjectsInLayer(string layerName)
        {
            var currentDoc = RhinoDoc.ActiveDoc;
            var bBoxLayer = currentDoc.Layers.FindName(layerName);
            if (bBoxLayer != null)
            {
                var bBoxObjs = currentDoc.Objects.FindByLayer(bBoxLayer);
                if (bBoxObjs != null && bBoxObjs.Length > 0)
                {
                    foreach (var bBox in bBoxObjs)
                    {
                        currentDoc.Objects.Delete(bBox, true);
                    }
                }
            }
        }

        //handles bounding box generation if the project is detected to be too large
        private void OnCreateBBoxButtonClicked()
        {
            MainWindow.Visible = false;

            DeleteObjectsInLayer("SF_BoundingBox");
            CreateSceneBBox();

            MainWindow.Visible = true;
        }

        public Guid CreateSceneBBox()
        {
            if (!RhinoApp.RunScript("Box", true))
            {
                return Guid.Empty;
            }

            var obj = RhinoDoc.ActiveDoc.Objects.MostRecentObject();

            //do check here for if the layer is already defined 
            var layerIndex = RhinoDoc.ActiveDoc.Layers.Find("SF_BoundingBox", true);
            if (layerIndex == -1)
            {
                var layer = new Layer();
                layer.Name = "SF_BoundingBox";
                layerIndex = RhinoDoc.ActiveDoc.Layers.Add(layer);
            }

            //add the material definition for the bounding box
            int MATERIAL_SF_BBOX = RhinoDoc.ActiveDoc.Materials.Add(new Rhino.DocObjects.Material { Name = "SF_BBox_mat" });


            //add the material to the created layer
            var layerTable = RhinoDoc.ActiveDoc.Layers;
            if (layerIndex >= 0)
            {
                var layer = layerTable[layerIndex];
                if (layer != null)
                {
                    layer.RenderMaterialIndex = MATERIAL_SF_BBOX;
                    layer.CommitChanges();
                }
            }
            obj.Attributes.LayerIndex = layerIndex;
            // After setting material for the layer
            obj.CommitChanges();

            return obj.Id;
        }

        public void OnChkApplyGlobalUVWChanged()
        {
            var checkbox = MainWindow.chkApplyGlobalUVW;

            if (checkbox.Checked == true)
            {
                projectDetails.IsGlobalMappingEnabled = true;
                checkbox.TextColor = UIColors.Primary;
            }
            else
            {
                projectDetails.IsGlobalMappingEnabled = false;
                checkbox.TextColor = UIColors.Inactive;
            }
        }

        private string GetCurrentDisplayMode(RhinoDoc doc)
        {
            var activeView = doc.Views.ActiveView;

            if (activeView == null)
            {
                RhinoApp.WriteLine("No active view found.");
                return null;
            }

            return activeView.ActiveViewport.DisplayMode.EnglishName;
        }

        private void SetViewportDisplayMode(RhinoDoc doc, string displayMode)
        {
            var activeView = doc.Views.ActiveView;
            if (activeView == null)
                return;

            var modeDescription = DisplayModeDescription.FindByName(displayMode);
            if (modeDescription == null)
            {
                RhinoApp.WriteLine("Display mode not found.");
                return;
            }

            activeView.ActiveViewport.DisplayMode = modeDescription;
            activeView.Redraw();
        }

        public List<string> GetTextures(RhinoDoc doc)
        {
            //a hashset so we don't get duplicate textures being added and more importantly added multiple times to the materials json
            HashSet<string> textures = new HashSet<string>();

            foreach (Material material in doc.Materials)
            {
                foreach (Texture texture in material.GetTextures())
                {
                    if (!string.IsNullOrEmpty(texture.FileName) && File.Exists(texture.FileName))
                    {
                        textures.Add(texture.FileName);
                    }
                }
            }

            return new List<string>(textures);
        }

        private bool CheckTextureSize(List<string> Textures)
        {
            var (hasOversizedImages, oversizedImages) = global::SpacePortRhino7.Utilities.Image.AnyImagesTooLarge(Textures);
            if (hasOversizedImages)
            {
                exportLogger.Error("Some textures are too large, the current limit for textures is 16384x16384.");
                foreach (var image in oversizedImages)
                {
                    exportLogger.Information(image + " is too large, please use a lower resolution texture.");
                }
                return true;
            }
            return false;
        }


        ///<summary>Simple convenience class to store both a display value and a value</summary>
        public class ComboBoxItemJSONArray<T>
        {
            public T ValueMember;                   //JSON
            public string DisplayMember = "";   //text displayed in combobox
            public override string ToString()
            {
                //Compulsory
                return DisplayMember;
            }
        }
    }
}
