#pragma warning disable 1591

namespace PridaTix {
    
    
    /// <summary>
    /// WizardMB2
    /// </summary>
    public partial class WizardMB2 : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        
        #line 174 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Grid LayoutRoot;
        
        #line default
        #line hidden
        
        
        #line 184 "..\..\WizardMB2.xaml"
        internal System.Windows.Media.ScaleTransform ApplicationScaleTransform;
        
        #line default
        #line hidden
        
        
        #line 201 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Button btnLogo;
        
        #line default
        #line hidden
        
        
        #line 234 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Border ImageUserContainer;
        
        #line default
        #line hidden
        
        
        #line 239 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Canvas Layer_2;
        
        #line default
        #line hidden
        
        
        #line 244 "..\..\WizardMB2.xaml"
        internal System.Windows.Shapes.Path Path;
        
        #line default
        #line hidden
        
        
        #line 247 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Canvas Layer_3;
        
        #line default
        #line hidden
        
        
        #line 250 "..\..\WizardMB2.xaml"
        internal System.Windows.Shapes.Path Path_0;
        
        #line default
        #line hidden
        
        
        #line 253 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Canvas Layer_5;
        
        #line default
        #line hidden
        
        
        #line 256 "..\..\WizardMB2.xaml"
        internal System.Windows.Shapes.Path Path_1;
        
        #line default
        #line hidden
        
        
        #line 260 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Image ImgProfile;
        
        #line default
        #line hidden
        
        
        #line 264 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Canvas Layer_6;
        
        #line default
        #line hidden
        
        
        #line 267 "..\..\WizardMB2.xaml"
        internal System.Windows.Shapes.Path Path_2;
        
        #line default
        #line hidden
        
        
        #line 270 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Canvas Layer_4;
        
        #line default
        #line hidden
        
        
        #line 273 "..\..\WizardMB2.xaml"
        internal System.Windows.Shapes.Path Path_3;
        
        #line default
        #line hidden
        
        
        #line 279 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Border UserLoginHeader;
        
        #line default
        #line hidden
        
        
        #line 291 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TextBlock UserLoginTitle;
        
        #line default
        #line hidden
        
        
        #line 297 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TabControl TabProperties;
        
        #line default
        #line hidden
        
        
        #line 302 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.GroupBox Step1;
        
        #line default
        #line hidden
        
        
        #line 313 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TextBlock uLoginCaption;
        
        #line default
        #line hidden
        
        
        #line 325 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.PasswordBox uOldPassword;
        
        #line default
        #line hidden
        
        
        #line 328 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TextBox uLogin;
        
        #line default
        #line hidden
        
        
        #line 338 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Border uLogin_UnsetLine;
        
        #line default
        #line hidden
        
        
        #line 347 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TextBlock uLogin_UnsetText;
        
        #line default
        #line hidden
        
        
        #line 350 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TextBlock uPasswordCaption;
        
        #line default
        #line hidden
        
        
        #line 360 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.PasswordBox uPassword;
        
        #line default
        #line hidden
        
        
        #line 369 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Border uPassword_UnsetLine;
        
        #line default
        #line hidden
        
        
        #line 378 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TextBlock uPassword_UnsetText;
        
        #line default
        #line hidden
        
        
        #line 381 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TextBlock uPassword2Caption;
        
        #line default
        #line hidden
        
        
        #line 391 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.PasswordBox uPassword2;
        
        #line default
        #line hidden
        
        
        #line 400 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Border uPassword2_UnsetLine;
        
        #line default
        #line hidden
        
        
        #line 420 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Button btnNext;
        
        #line default
        #line hidden
        
        
        #line 421 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TextBlock btnNextCap;
        
        #line default
        #line hidden
        
        
        #line 424 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.Button btnPrev;
        
        #line default
        #line hidden
        
        
        #line 425 "..\..\WizardMB2.xaml"
        internal System.Windows.Controls.TextBlock btnPrevCap;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/DioPost;component/wizardmb2.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\WizardMB2.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 7 "..\..\WizardMB2.xaml"
            ((WizardMB2)(target)).Closed += new System.EventHandler(this.RibbonWindow_Closed);
            
            #line default
            #line hidden
            return;
            case 2:
            this.LayoutRoot = ((System.Windows.Controls.Grid)(target));
            return;
            case 3:
            this.ApplicationScaleTransform = ((System.Windows.Media.ScaleTransform)(target));
            return;
            case 4:
            this.btnLogo = ((System.Windows.Controls.Button)(target));
            
            #line 205 "..\..\WizardMB2.xaml"
            this.btnLogo.Click += new System.Windows.RoutedEventHandler(this.btnLogo_Click);
            
            #line default
            #line hidden
            return;
            case 5:
            this.ImageUserContainer = ((System.Windows.Controls.Border)(target));
            return;
            case 6:
            this.Layer_2 = ((System.Windows.Controls.Canvas)(target));
            return;
            case 7:
            this.Path = ((System.Windows.Shapes.Path)(target));
            return;
            case 8:
            this.Layer_3 = ((System.Windows.Controls.Canvas)(target));
            return;
            case 9:
            this.Path_0 = ((System.Windows.Shapes.Path)(target));
            return;
            case 10:
            this.Layer_5 = ((System.Windows.Controls.Canvas)(target));
            return;
            case 11:
            this.Path_1 = ((System.Windows.Shapes.Path)(target));
            return;
            case 12:
            this.ImgProfile = ((System.Windows.Controls.Image)(target));
            return;
            case 13:
            this.Layer_6 = ((System.Windows.Controls.Canvas)(target));
            return;
            case 14:
            this.Path_2 = ((System.Windows.Shapes.Path)(target));
            return;
            case 15:
            this.Layer_4 = ((System.Windows.Controls.Canvas)(target));
            return;
            case 16:
            this.Path_3 = ((System.Windows.Shapes.Path)(target));
            return;
            case 17:
            this.UserLoginHeader = ((System.Windows.Controls.Border)(target));
            return;
            case 18:
            this.UserLoginTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 19:
            this.TabProperties = ((System.Windows.Controls.TabControl)(target));
            return;
            case 20:
            this.Step1 = ((System.Windows.Controls.GroupBox)(target));
            return;
            case 21:
            this.uLoginCaption = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 22:
            this.uOldPassword = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 23:
            this.uLogin = ((System.Windows.Controls.TextBox)(target));
            
            #line 332 "..\..\WizardMB2.xaml"
            this.uLogin.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.uLogin_TextChanged);
            
            #line default
            #line hidden
            return;
            case 24:
            this.uLogin_UnsetLine = ((System.Windows.Controls.Border)(target));
            return;
            case 25:
            this.uLogin_UnsetText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 26:
            this.uPasswordCaption = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 27:
            this.uPassword = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 28:
            this.uPassword_UnsetLine = ((System.Windows.Controls.Border)(target));
            return;
            case 29:
            this.uPassword_UnsetText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 30:
            this.uPassword2Caption = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 31:
            this.uPassword2 = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 32:
            this.uPassword2_UnsetLine = ((System.Windows.Controls.Border)(target));
            return;
            case 33:
            this.btnNext = ((System.Windows.Controls.Button)(target));
            
            #line 412 "..\..\WizardMB2.xaml"
            this.btnNext.Click += new System.Windows.RoutedEventHandler(this.btnNext_Click);
            
            #line default
            #line hidden
            return;
            case 34:
            this.btnNextCap = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 35:
            this.btnPrev = ((System.Windows.Controls.Button)(target));
            
            #line 417 "..\..\WizardMB2.xaml"
            this.btnPrev.Click += new System.Windows.RoutedEventHandler(this.btnPrev_Click);
            
            #line default
            #line hidden
            return;
            case 36:
            this.btnPrevCap = ((System.Windows.Controls.TextBlock)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
