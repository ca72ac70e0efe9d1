/*
 * Builds and drives a single floating plugin window for a five-step workflow: log in, pick or
 * create a scene, set export options, upload models, then process the scene. The constructor lays
 * out every control through InitializeUI, with only the login panel open, and DisplayUI then
 * attaches the event handlers and shows the form. Each step is a collapsible DynamicLayout under a
 * clickable header label. The window height is kept in step with the open panels by adding or
 * subtracting a fixed height for each panel. The public UpdateUI methods reveal, hide, enable and
 * recolour controls at each stage, and the offlineMode flag, set from the offline checkbox,
 * chooses which status text the export reports.
 */
using System;
using Rhino;
using Eto.Forms;
using Rhino.UI;
using System.ComponentModel;
using Image = Eto.Drawing.Image;
using System.Reflection;
using System.Threading;
using Eto.Drawing;
using Icon = Eto.Drawing.Icon;
namespace SpacePortRhino7
{
    /// <summary>
    /// All controls are public fields, so other code can read the inputs (email, scene names,
    /// coordinates, checkboxes, slider) and attach its own handlers; this class wires only the
    /// header labels, the URL label, the new-scene box and the offline checkbox.
    /// </summary>
    public class MainUI: Form
	{
		//Designer part
		public MenuBar menu = new MenuBar();
		public ButtonMenuItem optionsMenu = new ButtonMenuItem() { Text = "&Options" };
		/// <summary>
		/// layoutMain stacks every header and panel vertically, with wider side padding than the
		/// inner step panels.
		/// </summary>
		public DynamicLayout layoutMain = new DynamicLayout() { Padding = new Padding(30, 10, 30, 10), Spacing = new Size(10, 5) };
		/// <summary>
		/// Each step panel below pairs its Visible flag with one of the height fields;
		/// ToggleVisibility and the UpdateUI methods change the flag and the window height
		/// together.
		/// </summary>
		public DynamicLayout layoutLogin = new DynamicLayout() { Padding = new Padding(10), Spacing = new Size(10, 5) };
		public DynamicLayout layoutOptions = new DynamicLayout() { Padding = new Padding(10), Spacing = new Size(10, 5) };
		public DynamicLayout layoutScenes = new DynamicLayout() { Padding = new Padding(10), Spacing = new Size(10, 5) };
		public DynamicLayout layoutModel = new DynamicLayout() { Padding = new Padding(10), Spacing = new Size(10, 5) };
		public DynamicLayout layoutProcess = new DynamicLayout() { Padding = new Padding(10), Spacing = new Size(10, 5) };
		public DynamicLayout layoutMissingTextures = new DynamicLayout() { Padding = new Padding(10), Spacing = new Size(10, 5) };
		public Label lblPluginVersion = new Label();
		public Label lblStatus = new Label();
		public Label lblURL = new Label();
		public Label lblLogin = new Label();
		public Label lblOptions = new Label();
		public Label lblScenes = new Label();
		public Label lblEmail = new Label();
		public Label lblPassword = new Label();
		public Label lblEmailError = new Label();
		public Label lblCompany = new Label();
		public Label lblScenesGuide = new Label();
		public Label lblExistingSceneName = new Label();
		public Label lblNewSceneName = new Label();
		public Label lblLongitude = new Label();
		public Label lblLatitude = new Label();
		public Label lblMaterials = new Label();
		public Label lblMatWarning = new Label();
		public Label lblChunkSize = new Label();
		public Label lblModelsGuide = new Label();
		public Label lblModels = new Label();
		public Label lblModelName = new Label();
		public Label lblProcess = new Label();
		public Label lblProcessGuide = new Label();
		public TextBox txtEmail = new TextBox();
		public TextBox txtClientName = new TextBox();
		public TextBox txtExistingSceneName = new TextBox();
		public TextBox txtNewSceneName = new TextBox();
        public TextBox txtLongitude = new TextBox();
        public TextBox txtLatitude = new TextBox();
		public TextBox txtModelName = new TextBox();
		/// <summary>
		/// This class only styles and shows this list; it never adds items to it.
		/// </summary>
		public ListBox missingTexturesList = new ListBox();
		public PasswordBox pwbPassword = new PasswordBox();
		public CheckBox chkApplyGlobalUVW = new CheckBox();
		public CheckBox chkRememberMe = new CheckBox();
		public CheckBox chkOfflineMode = new CheckBox();
		public CheckBox chkSaveRhinoFile = new CheckBox();
		public CheckBox chkUseInstances = new CheckBox();
		public Button btnLogin = new Button();
		public Button btnLogout = new Button();
		public Button btnExport = new Button();
		public Button btnCreateBBox = new Button();
		public Button btnCreateScene = new Button();
		public Button btnSelectScene = new Button();
		public Button btnProcessScene = new Button();
		public Button btnRefreshModelName = new Button();
		public ComboBox cboCompany = new ComboBox();
		public ComboBox cboExistingScenes = new ComboBox();
		/// <summary>
		/// The slider value is read by other code; this class only sets its range and starting
		/// value.
		/// </summary>
		public Slider sldrChunkAmount = new Slider();
		/// <summary>
		/// Written only by OnChkOfflineModeChanged and read by UpdateUIAfterExport to choose
		/// between the "Export Finished." and "Upload Finished." messages.
		/// </summary>
		public bool offlineMode;

		/// <summary>
		/// Base window size with no step panel open; the width stays fixed and only the height
		/// changes.
		/// </summary>
		private int _mainWidth = 420;
		private int _mainHeight = 380;

        /// <summary>
        /// Per-panel heights that are added to or taken off the window when the matching panel
        /// opens or closes; changing one changes the resize for that panel in every method that
        /// uses it.
        /// </summary>
        private int _loginHeight = 160;
        private int _scenesHeight = 280;
        private int _optionsHeight = 160;
        private int _modelHeight = 140;
        private int _processHeight = 150;
        private int _missingTexturesHeight = 100;
        //End of designer part

        public MainUI()
        {
            // Constructor code
            this.Closing += (sender, e) =>
            {
            	
            };
            // Controls are built and laid out here, but no events are attached until DisplayUI
            // runs.
            InitializeUI();
    	}
		//Methods
		public void DisplayUI()
		{
			// Handlers are attached on every call, so calling DisplayUI twice on the same form
			// would subscribe each lambda again and run each handler twice per event.
			AddUIEvents();
			Show();
	        // The form is centred after Show so that Width and Height are the shown size; for
	        // example, a 1920×1040 working area and a 420×540 window give a location of (750,
	        // 250).
	        this.Location = new Point((int)(Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2, (int)(Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2);
		}
        private void InitializeUI()
        {
			// These are manifest resource names, prefixed with the default namespace, and must
			// match the embedded file paths exactly; GetManifestResourceStream returns null when a
			// name does not match.
			string logoIcon = "SpacePortRhino7.images.SpacePort_dark.png";
			string iconPath = "SpacePortRhino7.images.SP_black_256.ico";	
			
			Bitmap myImage = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(logoIcon));
			//Main Window
			this.Width = _mainWidth;
			// The starting height is 380 + 160 = 540, base plus the login panel, because login is
			// the only panel open at start.
			this.Height = _mainHeight + _loginHeight;
            this.BackgroundColor = UIColors.BackgroundPrimary;
            Icon super_icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream(iconPath));
            this.Icon = super_icon;
			// The Open and Close items get no Click handlers in this class.
			optionsMenu.Items.Add(new ButtonMenuItem() { Text = "&Open" });
			optionsMenu.Items.Add(new ButtonMenuItem() { Text = "&Close" }); 
			menu.Items.Add(optionsMenu);
            // Only the login panel starts visible; this must agree with the starting height set
            // above.
            layoutLogin.Visible = true;
			layoutScenes.Visible = false;
			layoutOptions.Visible = false;
			layoutModel.Visible = false;
			layoutProcess.Visible = false;
			layoutMissingTextures.Visible = false;
            var imgview = new ImageView { Image = myImage };
            Label lblMissing = new Label() { Text = "Missing Textures", TextColor = UIColors.Primary, Visible = true };
            // These three labels form a separate scale drawn under the chunk slider; they are not
            // tied to its values.
            Label lblMin = new Label() { Text = "1", TextAlignment = TextAlignment.Left };
            Label lblMid = new Label() { Text = "25", TextAlignment = TextAlignment.Center };
            Label lblMax = new Label() { Text = "50", TextAlignment = TextAlignment.Right };
            missingTexturesList.BackgroundColor = UIColors.BackgroundSecondary;
            missingTexturesList.TextColor = UIColors.Primary;
            missingTexturesList.Height = 100;
            missingTexturesList.Visible = true;
            missingTexturesList.Style = "border:none";
            lblStatus.Text = "Current Status";
            lblStatus.Font = new Font(SystemFont.Default, 8f);
            lblStatus.TextColor = UIColors.Primary;
            lblStatus.Visible = false;
			// The URL label stays hidden until UpdateUIAfterProcessingScene replaces its text and
			// shows it; a primary click then opens that text.
			lblURL.Text = "https://scenes.example";
            lblURL.Font = new Font(SystemFont.Default, 10f);
            lblURL.TextColor = UIColors.Secondary;
            lblURL.Visible = false;
            txtEmail.TextColor = UIColors.Primary;
            txtEmail.ShowBorder = false;
            txtEmail.BackgroundColor = UIColors.BackgroundSecondary;
            pwbPassword.TextColor = UIColors.Primary;
            pwbPassword.BackgroundColor = UIColors.BackgroundSecondary;
            txtClientName.TextColor = UIColors.Primary;
            txtClientName.ShowBorder = false;
            txtClientName.BackgroundColor = UIColors.BackgroundSecondary;
            txtExistingSceneName.TextColor = UIColors.Primary;
            txtExistingSceneName.ShowBorder = false;
            txtExistingSceneName.BackgroundColor = UIColors.BackgroundSecondary;
            txtNewSceneName.TextColor = UIColors.Primary;
            txtNewSceneName.ShowBorder = false;
            txtNewSceneName.BackgroundColor = UIColors.BackgroundSecondary;
            txtLongitude.TextColor = UIColors.Primary;
            txtLongitude.ShowBorder = false;
            txtLongitude.Visible = true;
            txtLongitude.BackgroundColor = UIColors.BackgroundSecondary;
            txtLatitude.TextColor = UIColors.Primary;
            txtLatitude.ShowBorder = false;
            txtLatitude.Visible = true;
            txtLatitude.BackgroundColor = UIColors.BackgroundSecondary;
            txtModelName.TextColor = UIColors.Primary;
            txtModelName.ShowBorder = false;
            txtModelName.Visible = true;
            txtModelName.BackgroundColor = UIColors.BackgroundSecondary;
            // The version comes from the assembly metadata, and Version.ToString gives four
            // dot-separated parts.
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            lblPluginVersion.Text = "version:" + version;
            lblPluginVersion.TextColor = UIColors.Inactive;
            lblPluginVersion.Font = new Font(SystemFont.Default, 8f);
            lblPluginVersion.TextAlignment = TextAlignment.Right;
            // Headers 2 to 5 start disabled and in the inactive colour. The login, scene-selected,
            // export and logout methods enable and recolour them as the workflow moves on.
            lblLogin.Text = "1. Login";
            lblLogin.TextColor = UIColors.Primary;
            lblLogin.Font = new Font(SystemFont.Bold, 14f);
            lblLogin.Visible = true;
            lblScenes.Text = "2. Scene";
            lblScenes.TextColor = UIColors.Inactive;
            lblScenes.Font = new Font(SystemFont.Bold, 14f);
            lblScenes.Visible = true;
            lblScenes.Enabled = false;
            lblOptions.Text = "3. Options";
            lblOptions.TextColor = UIColors.Inactive;
            lblOptions.Font = new Font(SystemFont.Bold, 14f);
            lblOptions.Visible = true;
            lblOptions.Enabled = false;
            lblModels.Text = "4. Model/s";
            lblModels.TextColor = UIColors.Inactive;
            lblModels.Font = new Font(SystemFont.Bold, 14f);
            lblModels.Visible = true;
            lblModels.Enabled = false;
            lblProcess.Text = "5. Process";
            lblProcess.TextColor = UIColors.Inactive;
            lblProcess.Font = new Font(SystemFont.Bold, 14f);
            lblProcess.Visible = true;
            lblProcess.Enabled = false;
            lblEmail.Text = "Email";
            lblEmail.TextColor = UIColors.Primary;
            lblPassword.Text = "Password";
            lblPassword.TextColor = UIColors.Primary;
            // This label is reused for the failed-login, invalid-email, login-success and logout
            // messages; only the success path changes its colour and font.
            lblEmailError.Text = "Invalid email/password combination";
            lblEmailError.Visible = false;
            lblEmailError.TextColor = UIColors.Error;
            lblCompany.Text = "Company Name";
            lblCompany.TextColor = UIColors.Primary;
            lblCompany.Visible = false;
            lblScenesGuide.Text = "Pick an existing scene or create a new one";
            lblScenesGuide.TextColor = UIColors.Primary;
            lblScenesGuide.Font = new Font(SystemFont.Default, 12f);
            lblExistingSceneName.Text = "Existing Scene Name";
            lblExistingSceneName.TextColor = UIColors.Primary;
            lblNewSceneName.Text = "New Scene Name";
            lblNewSceneName.TextColor = UIColors.Primary;
            lblLongitude.Text = "Longitude: (optional)";
            lblLongitude.TextColor = UIColors.Primary;
            lblLongitude.Visible = true; 
            lblLatitude.Text = "Latitude: (optional)";
            lblLatitude.TextColor = UIColors.Primary;
            lblLatitude.Visible = true; 
            lblMaterials.Text = "If no specific material";
            lblMaterials.Font = new Font(SystemFont.Default, 8f);
            lblMaterials.TextColor = UIColors.Primary;
            lblMaterials.Visible = false;
            lblMatWarning.Text = "WARNING, this will override any existing materials in the scene, don't save the scene, unless this modification is desired.";
            lblMatWarning.Font = new Font(SystemFont.Default, 8f);
            lblMatWarning.TextColor = UIColors.Secondary;
            lblMatWarning.Visible = false;
            lblChunkSize.Text = "Chunk Amount:";
            lblChunkSize.Font = new Font(SystemFont.Default, 8f);
            lblChunkSize.TextColor = UIColors.Primary;
            lblChunkSize.Visible = true;
            lblMin.Font = new Font(SystemFont.Default, 8f);
            lblMin.TextColor = UIColors.Primary;
            lblMid.Font = new Font(SystemFont.Default, 8f);
            lblMid.TextColor = UIColors.Primary;
            lblMax.Font = new Font(SystemFont.Default, 8f);
            lblMax.TextColor = UIColors.Red;
            lblModelsGuide.Text = "Add one or more models/rhinodocs to your scene here";
            lblModelsGuide.TextColor = UIColors.Primary;
            lblModelsGuide.Font = new Font(SystemFont.Default, 12f);
            lblModelName.Text = "Model Name:";
            lblModelName.Font = new Font(SystemFont.Default, 8f);
            lblModelName.TextColor = UIColors.Primary;
            lblModelName.Visible = true;
            lblProcessGuide.Text = "Only process once you've added all your models to the Scene. Look out for updates by email.";
            lblProcessGuide.TextColor = UIColors.Primary;
            lblProcessGuide.Font = new Font(SystemFont.Default, 12f);
            // The option checkboxes start in the inactive colour; only the offline checkbox is
            // recoloured when toggled, by OnChkOfflineModeChanged.
            chkApplyGlobalUVW.Text = "Apply Global UVMapping";
            chkApplyGlobalUVW.Font = new Font(SystemFont.Default, 8f);
            chkApplyGlobalUVW.TextColor = UIColors.Inactive;
            chkApplyGlobalUVW.Visible = true;
            chkApplyGlobalUVW.ToolTip = "Enable this setting to apply 1m x 1m x 1m Box mapping to all objects in the scene.";
            chkRememberMe.Text = "Remember Me.";
            chkRememberMe.Font = new Font(SystemFont.Default, 8f);
            chkRememberMe.TextColor = UIColors.Primary;
            chkRememberMe.Visible = true;
            chkRememberMe.ToolTip = "Keeps user logged in.";
            chkOfflineMode.Text = "Offline mode";
            chkOfflineMode.Font = new Font(SystemFont.Default, 8f);
            chkOfflineMode.TextColor = UIColors.Inactive;
            chkOfflineMode.Visible = true;
            chkOfflineMode.ToolTip = "If enabled no files will be uploaded to the server. Use this to only get the usd file saved in C:/ProgramData/ValvaVex/..";
            chkSaveRhinoFile.Text = "Upload Rhino File";
            chkSaveRhinoFile.Font = new Font(SystemFont.Default, 8f);
            chkSaveRhinoFile.TextColor = UIColors.Inactive;
            chkSaveRhinoFile.Visible = true;
            chkSaveRhinoFile.ToolTip = "If enabled, the Rhino file will also be uploaded";
			
			chkUseInstances.Text = "Use Instances";
            chkUseInstances.Font = new Font(SystemFont.Default, 8f);
            chkUseInstances.TextColor = UIColors.Inactive;
            chkUseInstances.Visible = true;
			// Use Instances is the only option checked by default.
			chkUseInstances.Checked = true;
            chkUseInstances.ToolTip = "If enabled, the Rhino file will also be uploaded";
			
            btnLogin.Text = "Login";
            btnLogin.TextColor = UIColors.Primary;
            btnLogin.Height = 30;
            btnLogin.Font = new Font(SystemFont.Default, 14f);
            btnLogin.BackgroundColor = UIColors.BackgroundSecondary;
            btnLogout.Text = "Logout";
            btnLogout.TextColor = UIColors.Primary;
            btnLogout.Height = 30;
            btnLogout.Font = new Font(SystemFont.Default, 14f);
            btnLogout.BackgroundColor = UIColors.BackgroundSecondary;
            btnLogout.Visible = false;
            btnExport.Text = "Upload to Scene";
            btnExport.TextColor = UIColors.Primary;
            btnExport.Width = 40;
            btnExport.Height = 30;
            btnExport.Font = new Font(SystemFont.Default, 14f);
            btnExport.BackgroundColor = UIColors.BackgroundSecondary;
            btnExport.Visible = true;
            btnCreateBBox.Text = "Create Bounding Box";
			btnCreateBBox.TextColor = UIColors.Primary;
            btnCreateBBox.Width = 40;
            btnCreateBBox.Height = 30;
            btnCreateBBox.Font = new Font(SystemFont.Default, 14f);
            btnCreateBBox.Visible = false;
            btnCreateBBox.BackgroundColor = UIColors.BackgroundSecondary;
            btnSelectScene.Text = "Select or Create Scene";
            btnSelectScene.TextColor = UIColors.Primary;
            btnSelectScene.Width = 40;
            btnSelectScene.Height = 30;
            btnSelectScene.Font = new Font(SystemFont.Default, 14f);
            btnSelectScene.BackgroundColor = UIColors.BackgroundSecondary;
            btnSelectScene.Visible = true;
            btnCreateScene.Text = "CreateScene";
            btnCreateScene.TextColor = UIColors.Primary;
            btnCreateScene.Width = 40;
            btnCreateScene.Height = 30;
            btnCreateScene.Font = new Font(SystemFont.Default, 14f);
            btnCreateScene.BackgroundColor = UIColors.BackgroundSecondary;
            btnCreateScene.Visible = false;
            btnProcessScene.Text = "Process Scene";
            btnProcessScene.TextColor = UIColors.Primary;
            btnProcessScene.Width = 40;
            btnProcessScene.Height = 30;
            btnProcessScene.Font = new Font(SystemFont.Default, 14f);
            // The process button starts disabled; UpdateUIAfterExport is the only method here that
            // enables it.
            btnProcessScene.BackgroundColor = UIColors.Green;
            btnProcessScene.Enabled = false;
            btnProcessScene.Visible = true;
            btnRefreshModelName.Text = "Refresh";
            btnRefreshModelName.TextColor = UIColors.Primary;
            btnRefreshModelName.Width = 60;
            btnRefreshModelName.Height = 10;
            btnRefreshModelName.Font = new Font(SystemFont.Default, 10f);
            btnRefreshModelName.BackgroundColor = UIColors.BackgroundSecondary;
            cboCompany.Width = 300;
            cboCompany.BackgroundColor = UIColors.BackgroundSecondary;
            cboCompany.Visible = false;
            cboExistingScenes.Width = 300;
            // ReadOnly stops typing into the combo, so an existing scene can only be chosen from
            // its list.
            cboExistingScenes.BackgroundColor = Colors.White;
            cboExistingScenes.TextColor = Colors.Black;
            cboExistingScenes.ReadOnly = true;
            // The range is 1 to 51 with a start value of 26. Ticks fall every 5 and the slider
            // snaps to them, so the value moves in tick steps rather than by single units.
            sldrChunkAmount.Width = 300;
            sldrChunkAmount.MinValue = 1;
            sldrChunkAmount.MaxValue = 51;
            sldrChunkAmount.Value = 26;
            sldrChunkAmount.TickFrequency = 5;
            sldrChunkAmount.SnapToTick = true;
            sldrChunkAmount.ToolTip = "Set the Amount of Chunks that model would be cut into. Chunks are calculated form the longest side of the scene bounding box. WARNING the higher this number the longer the model will take to process.";
            //Settings layout 
            var table1 = new TableLayout(2,3);
    		table1.Spacing = new Size(15, 2); // space between each cell
    		table1.Add(chkApplyGlobalUVW,0 , 0);
    		table1.Add(chkUseInstances,1, 0);
    		table1.Add(chkOfflineMode,0, 1);
    		table1.Add(chkSaveRhinoFile, 1, 1);
    		
    		//Layout within a Layout
            var layout_chunk = new DynamicLayout() { DefaultSpacing = new Size(2, 2), Padding = new Padding(2)};
			layout_chunk.BeginHorizontal();
			layout_chunk.Add(lblMin, true);
			layout_chunk.AddSpace(true);
			layout_chunk.Add(lblMid, true);
			layout_chunk.AddSpace(true);
			layout_chunk.Add(lblMax, true);
			layout_chunk.EndHorizontal();
            // The model-name row places the expanding text box beside the Refresh button; the
            // button has no handler in this class.
            var layout_model_name = new DynamicLayout() { DefaultSpacing = new Size(2, 2), Padding = new Padding(2)};
			layout_model_name.BeginHorizontal();
			layout_model_name.Add(txtModelName, true);
			layout_model_name.Add(btnRefreshModelName);
            
            // Topmost keeps the form above other windows, including the Rhino main window, while
            // it is open.
            Topmost = true;
            //Login Controls
            layoutLogin.Add(lblEmail);
            layoutLogin.Add(txtEmail);
            layoutLogin.Add(lblPassword);
            layoutLogin.Add(pwbPassword);
            layoutLogin.Add(lblEmailError);
            layoutLogin.Add(chkRememberMe);
            layoutLogin.Add(btnLogin);
            layoutLogin.Add(btnLogout);
            layoutLogin.AddSpace();
            //Scene Controls
            layoutScenes.Add(lblCompany);
            layoutScenes.Add(cboCompany);
            layoutScenes.Add(lblScenesGuide);
            layoutScenes.AddSpace();
            layoutScenes.AddSpace();
            layoutScenes.Add(lblExistingSceneName);
            layoutScenes.Add(cboExistingScenes);
            layoutScenes.Add(lblNewSceneName);
            layoutScenes.Add(txtNewSceneName);
            layoutScenes.Add(lblLongitude);
            layoutScenes.Add(txtLongitude);
            layoutScenes.Add(lblLatitude);
            layoutScenes.Add(txtLatitude);
            // Select and Create share this spot; typing in the new-scene box hides Select and
            // shows Create.
            layoutScenes.Add(btnSelectScene);
            layoutScenes.Add(btnCreateScene);
            //Settings Controls
            layoutOptions.Add(table1); 
            layoutOptions.AddSpace();
            layoutOptions.Add(lblChunkSize);
            layoutOptions.Add(sldrChunkAmount);
            layoutOptions.Add(layout_chunk);
            //Model Controls
            layoutModel.Add(lblModelsGuide);
            layoutModel.AddSpace();
            layoutModel.AddSpace();
            layoutModel.Add(lblModelName);
            layoutModel.Add(layout_model_name);
            layoutModel.Add(btnExport);
            layoutModel.Add(btnCreateBBox);

            //Process Controls
            layoutProcess.Add(lblProcessGuide);
            layoutProcess.AddSpace();
            layoutProcess.AddSpace();
            layoutProcess.Add(btnProcessScene);

            //Missing Textures
             layoutMissingTextures.Add(lblMissing);
             layoutMissingTextures.Add(missingTexturesList);
            //Main Controls
            layoutMain.Add(lblPluginVersion);
            layoutMain.Add(imgview);
            layoutMain.Add(lblLogin);
            layoutMain.Add(layoutLogin);
            layoutMain.Add(lblScenes);
            layoutMain.Add(layoutScenes);
			layoutMain.Add(lblOptions);
            layoutMain.Add(layoutOptions);
            layoutMain.Add(lblModels);
            layoutMain.Add(layoutModel);
            layoutMain.Add(lblProcess);
            layoutMain.Add(layoutProcess);
            layoutMain.Add(layoutMissingTextures);
            layoutMain.Add(lblStatus);
            layoutMain.Add(lblURL);

            // Content is assigned only after every nested layout has been filled.
            Content = layoutMain;
        }
        //Events of controls
        private void AddUIEvents()
        {
            // Clicking a header toggles its panel and resizes the window; Enter and Leave give
            // each header a hover colour.
            lblLogin.MouseUp += (sender, e) =>
            {
                ToggleVisibility(layoutLogin, _loginHeight);
            };
            lblLogin.MouseEnter += (sender, e) =>
            {
                LabelEnter(lblLogin);
            };
            lblLogin.MouseLeave += (sender, e) =>
            {
                LabelLeave(lblLogin);
            };
            lblScenes.MouseUp += (sender, e) =>
            {
                ToggleVisibility(layoutScenes, _scenesHeight);
            };
            lblScenes.MouseEnter += (sender, e) =>
            {
                LabelEnter(lblScenes);
            };
            lblScenes.MouseLeave += (sender, e) =>
            {
                LabelLeave(lblScenes);
            };
            lblOptions.MouseUp += (sender, e) =>
            {
                ToggleVisibility(layoutOptions, _optionsHeight);
            };

            lblOptions.MouseEnter += (sender, e) =>
            {
                LabelEnter(lblOptions);
            };
            lblOptions.MouseLeave += (sender, e) =>
            {
                LabelLeave(lblOptions);
            };
            lblModels.MouseUp += (sender, e) =>
            {
                ToggleVisibility(layoutModel, _modelHeight);
            };
            lblModels.MouseEnter += (sender, e) =>
            {
                LabelEnter(lblModels);
            };
            lblModels.MouseLeave += (sender, e) =>
            {
                LabelLeave(lblModels);
            };
            lblProcess.MouseUp += (sender, e) =>
            {
                ToggleVisibility(layoutProcess, _processHeight);
            };
            lblProcess.MouseEnter += (sender, e) =>
            {
                LabelEnter(lblProcess);
            };
            lblProcess.MouseLeave += (sender, e) =>
            {
                LabelLeave(lblProcess);
            };
            // KeyUp fires on every key release in the new-scene box, including keys that do not
            // change the text.
            txtNewSceneName.KeyUp += (sender, e) =>
            {
                OnTxtNewSceneNameKeyUp();
            };
            lblURL.MouseUp += (sender, e) =>
            {
                // Only a primary-button click opens the link; Application.Instance.Open passes the
                // label text to the system's default handler.
                if(e.Buttons == MouseButtons.Primary){
                    Application.Instance.Open(this.lblURL.Text);
                }
			};
            chkOfflineMode.CheckedChanged += (sender, e) =>
            {
                OnChkOfflineModeChanged();
            };
		}
        /// <summary>
        /// The panel flag and the window height flip together, so each toggle keeps them matched;
        /// for example, with the scenes panel open at 660, a click hides it and sets the height to
        /// 660 - 280 = 380.
        /// </summary>
        private void ToggleVisibility(DynamicLayout layout, int heightChange)
        {
            if (layout.Visible)
            {
                layout.Visible = false;
                Height -= heightChange;
            }
            else
            {
                layout.Visible = true;
                Height += heightChange;
            }
        }
        /// <summary>
        /// The hover colour is applied whether the header is enabled or not.
        /// </summary>
        private void LabelEnter(Label label)
        {
            label.TextColor = UIColors.Secondary;
        }
        /// <summary>
        /// Leaving always sets Primary, whatever colour the label had before, so a header shown in
        /// the inactive colour turns Primary after the pointer passes over it.
        /// </summary>
        private void LabelLeave(Label label)
        {
            label.TextColor = UIColors.Primary;
        }
        private void OnTxtNewSceneNameKeyUp()
        {
             // Clearing the combo text leaves only the typed new name filled in. Nothing in this
             // class swaps the buttons back to Select.
             cboExistingScenes.Text = string.Empty;
             btnSelectScene.Visible = false;
             btnCreateScene.Visible = true;
        }
        /// <summary>
        /// The message goes both to the Rhino command line and to a modal dialog that blocks until
        /// dismissed.
        /// </summary>
        public void DisplayWarning(string warningMessage)
        {
            RhinoApp.WriteLine(warningMessage);
            Dialogs.ShowMessage(warningMessage, "Warning");
        }
        /// <summary>
        /// The label update is handed to the UI thread through RhinoApp.InvokeOnUiThread, so this
        /// can be called from a worker thread. The Sleep then blocks whichever thread called for
        /// 500 ms.
        /// </summary>
        public void UpdateStatusLabel(string text, Eto.Drawing.Color alertColor = default)
        {
            // Use default color if not provided
            if (alertColor == default)
            {
                alertColor = UIColors.Secondary;
            }
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                lblStatus.Visible = true;
                lblStatus.Text = text;
                lblStatus.TextColor = alertColor;
            }));
            Thread.Sleep(500);
        }
        /// <summary>
        /// Clears and hides the status label and also hides the URL label, through the UI thread
        /// and without the pause that UpdateStatusLabel adds.
        /// </summary>
        public void resetStatusLabel()
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                lblStatus.Visible = false;
                lblStatus.Text = string.Empty;
                lblStatus.TextColor = UIColors.Primary;
                lblURL.Visible = false;
            }));
        }
        /// <summary>
        /// An empty name only writes a prompt into the model box and returns, leaving every panel
        /// as it was. Otherwise it closes scenes and opens the model panel; from the 660 height
        /// after login this gives 660 - 280 + 140 = 520.
        /// </summary>
        public void UpdateUIAfterSceneSelected(string modelName)
        {
            if(modelName != string.Empty){
                
                txtModelName.Text = modelName;
            }
            else{
                txtModelName.Text = "Please Enter Model Name";
                return;
            }
            // The scenes height is subtracted without checking the panel's state, so this step
            // expects the scenes panel to be open, as UpdateUISuccessfulLogin leaves it.
            layoutScenes.Visible = false;
            Height -= _scenesHeight;
            lblOptions.Enabled = true;
            lblOptions.TextColor = UIColors.Primary;
            lblModels.TextColor = UIColors.Primary;
            layoutModel.Visible = true;
            btnExport.Visible = true;
            btnExport.Enabled = true;
            Height += _modelHeight;
            lblModels.Enabled = true;
        }
        /// <summary>
        /// The export, bounding-box and process buttons are hidden and disabled, so they cannot be
        /// clicked until UpdateUIAfterExport or UpdateUIAfterFailedExport brings back export and
        /// process.
        /// </summary>
        public void UpdateUIBeforeExport()
        {
            btnCreateBBox.Enabled = false;
            btnCreateBBox.Visible = false;
            btnExport.Enabled = false;
            btnExport.Visible = false;
            btnProcessScene.Enabled = false;
            btnProcessScene.Visible = false;
            lblStatus.Visible = true;
            // The label is set directly rather than through InvokeOnUiThread, so this method
            // touches the controls from the calling thread.
            lblStatus.Text = "Exporting";
        }
        public void UpdateUIAfterExport(int missingTexturesCount)
        {
            // The panel opens only when missingTexturesCount - 1 > 0, that is, for a count of 2 or
            // more; a count of 1 gives 0 and the panel stays hidden.
            if (missingTexturesCount - 1 > 0){

            // Heights here are set absolutely rather than added, so the result does not depend on
            // which panels were open: 380 + 140 + 150 + 100 = 770 with the missing-textures panel,
            // or 670 without it.
            Height = _mainHeight + _modelHeight + _processHeight + _missingTexturesHeight;
            layoutMissingTextures.Visible = true;
            missingTexturesList.Visible = true;
            }
            else{
            Height = _mainHeight + _modelHeight + _processHeight;
            layoutMissingTextures.Visible = false;
            }
            // UpdateStatusLabel pauses the calling thread for 500 ms before the panels below are
            // rearranged.
            if (offlineMode){
                UpdateStatusLabel("Export Finished.");
            }else{
                UpdateStatusLabel("Upload Finished.");
            }
            layoutLogin.Visible = false;
            layoutOptions.Visible = false;
            layoutScenes.Visible = false;
            layoutModel.Visible = true;
            layoutProcess.Visible = true;
            btnExport.Enabled = true;
            btnExport.Visible = true;
            btnProcessScene.Visible = true;
            btnProcessScene.Enabled = true;
            lblProcess.Enabled = true;
            lblProcess.TextColor = UIColors.Primary;
        }
        /// <summary>
        /// After a failed export, only the model panel stays open, with export available again and
        /// process hidden; the height is set absolutely to 380 + 140 = 520.
        /// </summary>
        public void UpdateUIAfterFailedExport()
        {
            //Collapse all panels.
            layoutLogin.Visible = false;
            layoutOptions.Visible = false;
            layoutScenes.Visible = false;
            layoutModel.Visible = true;
            layoutProcess.Visible = false;
            // Reset buttons...
            btnExport.Enabled = true;
            btnExport.Visible = true;
            btnProcessScene.Visible = false;
            btnProcessScene.Enabled = false;
            lblProcess.Enabled = false;
            lblProcess.TextColor = UIColors.Primary;

            Height = _mainHeight + _modelHeight;
        }
        /// <summary>
        /// Returns the window to the scene step: headers 3 to 5 are locked and greyed, only the
        /// scenes panel is open, and the result URL is shown as a clickable label; the height
        /// becomes 380 + 280 = 660.
        /// </summary>
        public void UpdateUIAfterProcessingScene(string URL)
        {
            lblOptions.Enabled = false;
            lblOptions.TextColor = UIColors.Inactive;
            lblModels.Enabled = false;
            lblModels.TextColor = UIColors.Inactive;
            lblProcess.Enabled = false;
            lblProcess.TextColor = UIColors.Inactive;
            layoutLogin.Visible = false;
            layoutScenes.Visible = true;
            layoutOptions.Visible = false;
            layoutModel.Visible = false;
            layoutProcess.Visible = false;
            layoutMissingTextures.Visible = false;
            lblURL.Text = URL;
            lblURL.Visible = true;
            Height = _mainHeight + _scenesHeight;
        }
        /// <summary>
        /// The error label is reused to show the success text. The login fields and button are
        /// hidden, Logout is shown, and the scene header is enabled.
        /// </summary>
        public void UpdateUISuccessfulLogin(string email)
        {

			lblEmailError.Visible = true;
			lblEmailError.Text = "Logged in Successfully as " + email + ".";
			lblEmailError.TextColor = UIColors.Secondary;
			lblEmailError.Font = new Font(SystemFont.Default, 10f);
			lblEmail.Visible = false;
			txtEmail.Visible = false;
			lblPassword.Visible = false;
			pwbPassword.Visible = false;
			chkRememberMe.Visible = false;
			btnLogin.Visible = false;
			btnLogout.Visible = true;
		    // Height changes here are relative: from the starting 540 it drops to 380 when login
		    // closes, then rises to 660 when scenes opens, so this step expects the login panel to
		    // be open.
		    Height = Height - _loginHeight;
			lblScenes.Enabled =true;
			lblScenes.TextColor = UIColors.Primary;
            //Preemptivly close login
            layoutLogin.Visible = false;
            layoutScenes.Visible = true;
            Height = Height + _scenesHeight;
        }
        /// <summary>
        /// Restores the login fields, locks and greys headers 2 to 5, collapses those panels, and
        /// sets the height absolutely to 380 + 160 = 540.
        /// </summary>
        public void UpdateUISuccessfulLogout()
        {
            //Login Controls
            lblEmailError.Visible = true;
            lblEmailError.Text = "Logged Out Successfully.";

            lblEmail.Visible = true;
            txtEmail.Visible = true;
            lblPassword.Visible = true;
            pwbPassword.Visible = true;
            chkRememberMe.Visible = true;
            btnLogin.Visible = true;
            btnLogout.Visible = false;
            lblScenes.Enabled = false;
            lblModels.Enabled = false;
            lblOptions.Enabled = false;
            lblProcess.Enabled = false;
            lblScenes.TextColor = UIColors.Inactive;
            lblModels.TextColor = UIColors.Inactive;
            lblOptions.TextColor = UIColors.Inactive;
            lblProcess.TextColor = UIColors.Inactive;
            //Reset other containers to their original position
            layoutModel.Visible = false;
            layoutOptions.Visible = false;
            layoutScenes.Visible = false;
            layoutProcess.Visible = false;
            Height = _mainHeight + _loginHeight;
        }
        /// <summary>
        /// The text is rewritten because a successful login or a logout may have replaced it in the
        /// shared label.
        /// </summary>
        public void UpdateUIFailedLogin()
        {
            lblEmailError.Visible = true;
        	lblEmailError.Text = "Invalid email/password combination";
        }
        /// <summary>
        /// Shares the error label with the other login messages, and the last call wins.
        /// </summary>
        public void UpdateUIInvalidEmail()
        {
            lblEmailError.Text = "Please enter valid email address";
            lblEmailError.Visible = true;
        }

        /// <summary>
        /// Overwrites the model-name box directly, with no empty-name prompt as in
        /// UpdateUIAfterSceneSelected.
        /// </summary>
        public void UpdateModelName(string modelName){
			txtModelName.Text = modelName;
		}
		/// <summary>
		/// Unlike UpdateStatusLabel, this does not go through InvokeOnUiThread, does not pause,
		/// does not change Visible (so a hidden label stays hidden), and defaults to Primary rather
		/// than Secondary.
		/// </summary>
		public void UpdateStatusMessage(string statusMessage, Eto.Drawing.Color alertColor = default)
        {
            // Use default color if not provided
            if(alertColor == default){
                alertColor = UIColors.Primary;
            }
            lblStatus.TextColor = alertColor;
			lblStatus.Text = statusMessage;
		}
		/// <summary>
		/// Shows a modal dialog with an error icon; unlike DisplayWarning, nothing is written to
		/// the Rhino command line.
		/// </summary>
		public void DisplayError(string errorMessage){
			Dialogs.ShowMessage(errorMessage, "Error", ShowMessageButton.OK, ShowMessageIcon.Error);
		}
        /// <summary>
        /// Keeps offlineMode, the checkbox colour and the export button text in step; the button's
        /// starting text "Upload to Scene" is replaced on the first toggle.
        /// </summary>
        private void OnChkOfflineModeChanged()
        {
            if(chkOfflineMode.Checked == true){
                offlineMode = true;
                chkOfflineMode.TextColor = UIColors.Primary;
                btnExport.Text = "Export Model";
            }else{
                offlineMode = false;
                chkOfflineMode.TextColor = UIColors.Inactive;
                btnExport.Text = "Upload Model";
            }
        }
        
	}
}
