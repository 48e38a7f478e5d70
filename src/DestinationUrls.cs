/*
 * Data contract for a JSON reply that names the folder to store attachments in and the store's id.
 * The service-based init in FileUploader.cs reads it with DataContractJsonSerializer and uses both
 * values.
 */
using System.Runtime.Serialization;
using Microsoft.SharePoint.Client;
using System.Json;
using System.Windows;
using Microsoft.SharePoint.Client.Utilities;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using System.Windows.Browser;

namespace AddAttachments
{
    [DataContract]
    public class DestinationUrls
    {        
        private string destinationUrl;
        [DataMember(Name = "destinationUrl")]
        public string DestinationUrl
        {
            get
            {
                return destinationUrl;
            }
             set
                {
                    this.destinationUrl = value;
                }
            }
        private string attachStoreId;
        /// <summary>
        /// Bound to the JSON key "uploadUrl". Its value ends up, wrapped in braces, as the List
        /// parameter of the built uploader URL.
        /// </summary>
        [DataMember (Name="uploadUrl")]
        public string AttachStoreId
        {
            get
            {
                return attachStoreId;
            }
            set
            {
                this.attachStoreId = value;
            }
    }
}
}
