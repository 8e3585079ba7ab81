/*
 * Makes a hyperlink whose URL is a javascript no-op, so clicking does not navigate; its content is
 * either a child label or, in the third constructor, an image or plain text.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace Pelvitix.Webframework.WebControls  {
    public class ObdelinLink : HyperLink {

        public ObdelinLink(string id) {
            this.ID = id;
            this.NavigateUrl = "javascript:void 0;";
        } // func


        public ObdelinLink(string id, string text) : this(id) {
            Label l = new Label();
            l.Text = text;
            Controls.Add(l);
        } // func


        /// <summary>
        /// A non-empty img shows only the image and drops text; a null or empty img shows text
        /// through the Text property.
        /// </summary>
        public ObdelinLink(string id, string text, string img)
            : this(id)
        {

            if (img != null && img.Length > 0)
            {
                Image image = new Image();
                image.ImageUrl = img;
                Controls.Add(image);
            }
            else
            {
                this.Text = text;
            }
        } // func

    } // class

}
