using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PrinoMex.DataTypes;
using DotNetSample.Controllers;
using DotNetSample.Models;
using DotNetSample.Properties;

namespace DotNetSample
{
    /// <summary>
    /// The main window: a sidebar of actions, the latest capture with its quality, the enrol or
    /// verify panel of the current mode, the stored profiles and the log. Only the current mode's
    /// controller captures.
    /// </summary>
    class MainWindow : Form, CanReceiveReferenceTemplate
    {
        #region Fields

        private readonly LogController logCtrl;
        private readonly EnrollController enrollCtrl;
        private readonly VerifyController verifyCtrl;
        private readonly ProfileDAO profileDAO;

        /// <summary>
        /// The current mode's controller, whose latest capture the save buttons write.
        /// </summary>
        private CanCapture current;

        /// <summary>
        /// The profile chosen in the list, the reference for verifying.
        /// </summary>
        private String profileId;

        private readonly Label modeLabel = new Label { Bounds = new Rectangle(200, 12, 320, 28) };
        private readonly PictureBox picture = new PictureBox { Bounds = new Rectangle(200, 48, 320, 320), BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        private readonly Label nfiqLabel = new Label { Bounds = new Rectangle(200, 376, 320, 20), Text = "NFIQ: -" };
        private readonly Label contrastLabel = new Label { Bounds = new Rectangle(200, 398, 320, 20), Text = "Contrast: -" };
        private readonly Label qualityLabel = new Label { Bounds = new Rectangle(200, 420, 320, 22), Text = "Quality", TextAlign = ContentAlignment.MiddleCenter };
        /// <summary>
        /// The enrol and verify panels have the same bounds. ShowMode makes exactly one of them
        /// visible.
        /// </summary>
        private readonly Panel enrollPanel = new Panel { Bounds = new Rectangle(540, 48, 340, 140) };
        private readonly Label captureLabel = new Label { Bounds = new Rectangle(0, 0, 340, 20) };
        private readonly TextBox idBox = new TextBox { Bounds = new Rectangle(30, 30, 200, 24) };
        private readonly Panel verifyPanel = new Panel { Bounds = new Rectangle(540, 48, 340, 140) };
        private readonly Label scoreLabel = new Label { Bounds = new Rectangle(0, 50, 340, 40) };
        private readonly ListBox profileList = new ListBox { Bounds = new Rectangle(540, 222, 340, 190) };
        private readonly TextBox logBox = new TextBox { Bounds = new Rectangle(200, 470, 680, 140), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        #endregion

        #region Constructor

        public MainWindow(LogController logCtrl, EnrollController enrollCtrl, VerifyController verifyCtrl, ProfileDAO profileDAO)
        {
            this.logCtrl = logCtrl;
            this.enrollCtrl = enrollCtrl;
            this.verifyCtrl = verifyCtrl;
            this.profileDAO = profileDAO;

            Text = "Security";
            ClientSize = new Size(900, 625);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            modeLabel.Font = new Font(Font.FontFamily, 14, FontStyle.Bold);

            // The art is blank, so each button carries its words beside its bitmap.
            Panel sidebar = new Panel { Dock = DockStyle.Left, Width = 180, BackgroundImage = Resources.main_sidebar, BackColor = Color.FromArgb(44, 62, 80) };
            // Clicking the button of the mode already shown does nothing, because Choose compares
            // it with current.
            AddSidebarButton(sidebar, 0, "Enroll", Resources.main_sidebar_button_enroll, () => Choose(enrollCtrl, verifyCtrl));
            AddSidebarButton(sidebar, 1, "Verify", Resources.main_sidebar_button_verify, () => Choose(verifyCtrl, enrollCtrl));
            AddSidebarButton(sidebar, 2, "Save fingerprint", Resources.main_sidebar_button_save_fingerprint, () => Save(true));
            AddSidebarButton(sidebar, 3, "Save template", Resources.main_sidebar_button_save_template, () => Save(false));
            AddSidebarButton(sidebar, 4, "Clear database", Resources.main_sidebar_button_clear_database, ClearDatabase);

            Button enrollButton = new Button { Text = "Enroll", Bounds = new Rectangle(240, 29, 90, 26) };
            enrollButton.Click += (sender, e) => Enroll();
            enrollPanel.Controls.AddRange(new Control[] { captureLabel, new Label { Text = "Id:", Bounds = new Rectangle(0, 33, 30, 20) }, idBox, enrollButton,
                new Label { Text = "Place the finger " + enrollCtrl.RequiredCaptureCount + " times, type an id, then press Enroll.", Bounds = new Rectangle(0, 64, 340, 40) } });
            verifyPanel.Controls.AddRange(new Control[] { scoreLabel,
                new Label { Text = "Choose a profile below: each capture is verified against it.", Bounds = new Rectangle(0, 0, 340, 40) } });
            // SelectedItem is null when the selection is cleared, and Verify then returns -1.
            profileList.SelectedIndexChanged += (sender, e) => SetProfileId((String)profileList.SelectedItem);

            Controls.AddRange(new Control[] { sidebar, modeLabel, picture, nfiqLabel, contrastLabel, qualityLabel, enrollPanel, verifyPanel,
                new Label { Text = "Profiles", Bounds = new Rectangle(540, 200, 340, 20) }, profileList,
                new Label { Text = "Log", Bounds = new Rectangle(200, 450, 680, 20) }, logBox });

            // Existing ids are loaded before subscribing to OnDataChanged. Inserts made after that
            // arrive as events.
            foreach (String id in profileDAO.LoadAllIds())
            {
                profileList.Items.Add(id);
            }
            // These subscriptions come before the controllers restart below, so the first images
            // and log lines reach the window.
            logCtrl.OnLog += OnLog;
            enrollCtrl.OnImage += OnEnrollImage;
            verifyCtrl.OnImage += OnVerifyImage;
            profileDAO.OnDataChanged += OnDataChanged;

            // Both controllers come started, each with its image handler: stop both, then enrol.
            verifyCtrl.Stop();
            enrollCtrl.Stop();
            // After the two Stop calls the shared capture flag is off, so this Start really starts
            // every device again.
            enrollCtrl.Start();
            // Must be set before ShowMode, which reads it.
            current = enrollCtrl;
            ShowMode();
        }

        #endregion

        #region Modes

        /// <summary>
        /// Switches to the chosen mode: the other controller stops, the chosen one captures.
        /// </summary>
        private void Choose(CaptureCapableController chosen, CaptureCapableController other)
        {
            if (current != chosen)
            {
                // The other controller is stopped first because its Stop turns off the shared
                // capture and flags. In the reverse order it would end the capture that chosen had
                // just started.
                other.Stop();
                chosen.Start();
                current = chosen;
                ShowMode();
            }
        }

        private void ShowMode()
        {
            // Any mode other than enrolling counts as verifying.
            bool enrolling = current == enrollCtrl;
            modeLabel.Text = enrolling ? "Enroll" : "Verify";
            enrollPanel.Visible = enrolling;
            verifyPanel.Visible = !enrolling;
            ShowCaptureCount();
            // The score is reset on every mode change. A new score appears with the next capture
            // or profile choice.
            scoreLabel.Text = "Score: -";
        }

        #endregion

        #region Enrolling and verifying

        private void ShowCaptureCount()
        {
            // For example, "Capture 2 of 3".
            captureLabel.Text = "Capture " + enrollCtrl.CurrentCapture + " of " + enrollCtrl.RequiredCaptureCount;
        }

        private void Enroll()
        {
            // An empty or whitespace-only id is passed as null, so Enroll throws
            // ArgumentNullException and the user is asked for an id.
            String id = idBox.Text.Trim();
            try
            {
                if (enrollCtrl.Enroll(id.Length == 0 ? null : id))
                {
                    logCtrl.Log("Profile " + id + " stored.");
                    idBox.Clear();
                }
                else
                {
                    // False comes from ProfileDAO.Store. The captures are kept, so another id can
                    // be tried without placing the finger again.
                    MessageBox.Show(this, "A profile with the id " + id + " exists already.", "Enroll");
                }
            }
            catch (ArgumentNullException)
            {
                MessageBox.Show(this, "Type an id for the profile.", "Enroll");
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show(this, "Place the finger " + enrollCtrl.RequiredCaptureCount + " times before enrolling.", "Enroll");
            }
            // Runs on every path: after a successful enrol the count is back to 0, and after a
            // failure it is unchanged.
            ShowCaptureCount();
        }

        /// <summary>
        /// Chooses the reference profile and verifies the latest capture against it.
        /// </summary>
        public void SetProfileId(String id)
        {
            profileId = id;
            // In enrol mode the choice is only remembered. In verify mode the next capture is
            // matched against it.
            if (current == verifyCtrl)
            {
                int score = verifyCtrl.Verify(profileId);
                // Any negative score means Verify had no id, no capture or no profile.
                scoreLabel.Text = score < 0 ? "No score: choose a stored profile and place the finger." : "Score: " + score;
            }
        }

        #endregion

        #region Sidebar actions

        private void AddSidebarButton(Panel sidebar, int index, String text, Bitmap image, Action action)
        {
            // Buttons are stacked 54 pixels apart starting at y 20, so index 4 sits at y 236.
            Button button = new Button
            {
                Text = text,
                Image = image,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Bounds = new Rectangle(10, 20 + index * 54, 160, 44),
                BackColor = SystemColors.Control
            };
            button.Click += (sender, e) => action();
            sidebar.Controls.Add(button);
        }

        private void Save(bool fingerprint)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                // The filter only suggests an extension. The image is always written as WSQ and
                // the template as raw bytes, whatever name is chosen.
                dialog.Filter = fingerprint ? "WSQ image (*.wsq)|*.wsq" : "ISO template (*.iso)|*.iso";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // False covers both having no capture and a DorlaVoException.
                bool saved = fingerprint ? current.SaveImage(dialog.FileName) : current.SaveTemplate(dialog.FileName);
                MessageBox.Show(this, saved ? "Saved to " + dialog.FileName + "." : "Nothing captured yet: place the finger first.", "Save");
            }
        }

        private void ClearDatabase()
        {
            if (MessageBox.Show(this, "Delete every stored profile?", "Clear database", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // The list is emptied by OnDataChanged when the DAO reports the deletion, not
                // here.
                profileDAO.DeleteAll();
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Images and log lines arrive on the toolkit's thread: they are handed to the window's own.
        /// </summary>
        private void OnWindowThread(Action action)
        {
            // Without a window handle, BeginInvoke would throw, so the action is dropped before
            // the handle exists and after it is destroyed.
            if (IsHandleCreated)
            {
                // BeginInvoke queues the action and returns at once, so the toolkit thread never
                // waits for the window.
                BeginInvoke(action);
            }
        }

        private void OnLog(String message)
        {
            OnWindowThread(() => logBox.AppendText(message + Environment.NewLine));
        }

        private void OnEnrollImage(FingerprintImage image, FingerprintTemplate template, FingerprintImage templateImage, int nfiq, int contrast)
        {
            OnWindowThread(() =>
            {
                // The display image is shown, not the raw capture.
                ShowCapture(templateImage, nfiq, contrast);
                ShowCaptureCount();
            });
        }

        private void OnVerifyImage(FingerprintImage image, FingerprintTemplate template, FingerprintImage templateImage, int nfiq, int contrast)
        {
            OnWindowThread(() =>
            {
                ShowCapture(templateImage, nfiq, contrast);
                // Matches each new capture against the chosen profile, so the score updates with
                // every image.
                SetProfileId(profileId);
            });
        }

        private void OnDataChanged(Task task, Profile profile)
        {
            OnWindowThread(() =>
            {
                // Other tasks leave the list unchanged.
                if (task == Task.Insert)
                {
                    profileList.Items.Add(profile.GetId());
                }
                else if (task == Task.DeleteAll)
                {
                    profileList.Items.Clear();
                }
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The handlers are removed before the controllers are disposed, so log lines and
            // images produced while stopping do not reach the closed window.
            logCtrl.OnLog -= OnLog;
            enrollCtrl.OnImage -= OnEnrollImage;
            verifyCtrl.OnImage -= OnVerifyImage;
            profileDAO.OnDataChanged -= OnDataChanged;
            // Disposing either controller stops the shared capture, whichever mode is on.
            enrollCtrl.Dispose();
            verifyCtrl.Dispose();
            base.OnFormClosed(e);
        }

        #endregion

        #region Capture display

        /// <summary>
        /// Shows the biometric display of a capture, its NFIQ and contrast, and its quality as a
        /// colour from red (NFIQ 5) to green (NFIQ 1).
        /// </summary>
        private void ShowCapture(FingerprintImage templateImage, int nfiq, int contrast)
        {
            // The old bitmap is disposed only after the box holds the new one, so the box never
            // paints a disposed image.
            Image previous = picture.Image;
            picture.Image = ToBitmap(templateImage);
            if (previous != null)
            {
                previous.Dispose();
            }
            nfiqLabel.Text = "NFIQ: " + nfiq + " (1 best, 5 worst)";
            contrastLabel.Text = "Contrast: " + contrast;
            // The hue falls by 30 for each NFIQ step: NFIQ 1 gives 120 (green), 3 gives 60
            // (yellow) and 5 gives 0 (red).
            qualityLabel.BackColor = Utils.FromHSV((5 - nfiq) * 30, 1, 1);
        }

        /// <summary>
        /// A Raw (8-bit grey) or RGB (24-bit) image as a Bitmap, whose rows hold blue, green, red.
        /// </summary>
        private static Bitmap ToBitmap(FingerprintImage image)
        {
            // Any format other than RGB is read as one byte per pixel.
            int channels = image.Format == ImageFormat.RGB ? 3 : 1;
            Bitmap bitmap = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // Stride is the row length padded to a multiple of 4 bytes. For example, width 250
            // gives 750 bytes, padded to 752.
            byte[] row = new byte[data.Stride];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    // Index of the pixel's first byte. Pixel (2,1) of a 250-wide RGB image starts
                    // at (1*250+2)*3 = 756.
                    int at = (y * image.Width + x) * channels;
                    // With one channel all three writes read the same byte, which gives grey. With
                    // three channels, red and blue swap into the Bitmap's order.
                    row[3 * x] = image.Buffer[at + channels - 1];
                    row[3 * x + 1] = image.Buffer[at + channels / 2];
                    row[3 * x + 2] = image.Buffer[at];
                }
                // Copies the whole stride, padding included.
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
            }
            bitmap.UnlockBits(data);
            // The caller owns the bitmap, and ShowCapture disposes it when the next one replaces
            // it.
            return bitmap;
        }

        #endregion
    }
}
