/*
 * Shows a modal yes/no form asking whether the user has a subscription. The Load handler
 * overwrites the designer texts with formats built from licenseKey and fills the button images
 * from embedded resources. ConfirmDialog reports true only when the form closes with OK, which the
 * Yes button or Enter through AcceptButton gives; No, Esc or the title-bar close give Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AntiDebugging
{
   internal class LicenseDialog : Form
   {
      /// <summary>
      /// 必要なデザイナ変数です。
      /// </summary>
      private System.Windows.Forms.Label label1;
      private System.Windows.Forms.Button btnYes;
      private System.Windows.Forms.Button btnNo;
      private System.ComponentModel.IContainer components = null;

      /// <summary>
      /// Set LicenseKey before showing the form; the value is read only when Load fires.
      /// </summary>
      internal string licenseKey = "Cyvaza Recipe";


      public LicenseDialog()
      {
         InitializeComponent();
      }

      /// <summary>
      /// 使用中のリソースをすべてクリーンアップします。
      /// </summary>
      /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
      protected override void Dispose( bool disposing )
      {
         if( disposing && (this.components != null) )
         {
            this.components.Dispose();
         }
         base.Dispose( disposing );
      }

      #region Windows フォーム デザイナで生成されたコード

      /// <summary>
      /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
      /// コード エディタで変更しないでください。
      /// </summary>
      private void InitializeComponent()
      {
         this.label1 = new System.Windows.Forms.Label();
         this.btnYes = new System.Windows.Forms.Button();
         this.btnNo = new System.Windows.Forms.Button();
         this.SuspendLayout();
         // 
         // label1
         // 
         this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
         | System.Windows.Forms.AnchorStyles.Left) 
         | System.Windows.Forms.AnchorStyles.Right)));
         this.label1.Location = new System.Drawing.Point(12, 9);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(624, 158);
         this.label1.TabIndex = 0;
         this.label1.Text = "Avez-vous une souscription Cyvaza Recipe ?";
         this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
         // 
         // btnYes
         // 
         this.btnYes.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
         | System.Windows.Forms.AnchorStyles.Right)));
         this.btnYes.DialogResult = System.Windows.Forms.DialogResult.OK;
         this.btnYes.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
         this.btnYes.Location = new System.Drawing.Point(133, 181);
         this.btnYes.Name = "btnYes";
         this.btnYes.Size = new System.Drawing.Size(378, 43);
         this.btnYes.TabIndex = 1;
         this.btnYes.Text = "Oui, j’ai une souscription Cyvaza Recipe";
         // 
         // btnNo
         // 
         this.btnNo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
         | System.Windows.Forms.AnchorStyles.Right)));
         this.btnNo.DialogResult = System.Windows.Forms.DialogResult.Cancel;
         this.btnNo.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
         this.btnNo.Location = new System.Drawing.Point(133, 230);
         this.btnNo.Name = "btnNo";
         this.btnNo.Size = new System.Drawing.Size(378, 43);
         this.btnNo.TabIndex = 2;
         this.btnNo.Text = "Non, je n’utilise pas Cyvaza Recipe";
         // 
         // LicenseSetup
         // 
         this.AcceptButton = this.btnYes;
         this.BackColor = System.Drawing.Color.White;
         this.CancelButton = this.btnNo;
         this.ClientSize = new System.Drawing.Size(648, 285);
         this.Controls.Add(this.btnNo);
         this.Controls.Add(this.btnYes);
         this.Controls.Add(this.label1);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "LicenseSetup";
         this.ShowInTaskbar = false;
         this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
         this.Text = "Paramétrage des extensions";
         this.Load += new System.EventHandler(this.LicenseSetup_Load);
         this.ResumeLayout(false);
      }

      #endregion

      /// <summary>
      /// Returns null instead of throwing when the resource is missing or is not a readable image,
      /// since any failure is caught.
      /// </summary>
      internal static Bitmap LoadBitmap(string fileName)
      {
         try {
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream( fileName )) {
               return new Bitmap( stream );
            }
         } catch {
         }

         return null;
      }

      private void LicenseSetup_Load(object sender, EventArgs e)
      {
         string message = @"{0} souscription?";
         label1.Text = string.Format( message, licenseKey );

         string dialogTitle = "{0} configurer";
         Text = string.Format( dialogTitle, licenseKey );


         // アイコンを取得。
         try {
            // The PNG resource is tried first, and the BMP name only when that load returns null.
            btnYes.Image = LoadBitmap( "Cyvaza.Licensing.Configuration.YesImage.png" );
            if (btnYes.Image == null) {
               btnYes.Image = LoadBitmap( "Cyvaza.Licensing.Configuration.YesImage.bmp" );
            }
            btnNo.Image = LoadBitmap( "Cyvaza.Licensing.Configuration.NoImage.png" );
            if (btnNo.Image == null) {
               btnNo.Image = LoadBitmap( "Cyvaza.Licensing.Configuration.NoImage.bmp" );
            }
         } catch {
         }
      }

      public string LicenseKey
      {
         get { return licenseKey; }
         set { licenseKey = value; }
      }

      /// <summary>
      /// Blocks until the form closes, then compares the form's DialogResult with OK.
      /// </summary>
      public bool ConfirmDialog(IWin32Window owner)
      {
         ShowDialog(); // モーダルダイアログ。

         return (DialogResult == DialogResult.OK);
      }
   }
}
