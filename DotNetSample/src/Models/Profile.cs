/*
 * Mutable holder for a profile's id and its raw image and template bytes.
 */
using System;

namespace DotNetSample.Models
{
    /**
     * A user profile, including biometric data (fingerprint image and finger template).
     */
    public sealed class Profile
    {
        /// <summary>
        /// The byte arrays are stored and returned by reference, so changing an array after setting
        /// it, or one got from a getter, changes the profile.
        /// </summary>
        private string id;
        private byte[] image;
        private byte[] template;

        public String GetId()
        {
            return id;
        }

        public void SetId(String id)
        {
            this.id = id;
        }

        public byte[] GetImage()
        {
            return image;
        }

        public void SetImage(byte[] image)
        {
            this.image = image;
        }

        public byte[] GetTemplate()
        {
            return template;
        }

        public void SetTemplate(byte[] template)
        {
            this.template = template;
        }

    }
}
