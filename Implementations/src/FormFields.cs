/*
 * Plain IFormFields holding a prompt's title, message, up to four button labels and an integer
 * result.
 */
namespace Implementations
{
    using ZalraVex.Interface;

    public class FormFields : IFormFields
    {
        public FormFields()
        {
        }

        /// <summary>
        /// The integrator argument is accepted but not stored; both constructors leave every
        /// property at its default.
        /// </summary>
        public FormFields(IEasyIntegrator easyIntegrator)
        {
        }

        public string Title { get; set; }
        
        public string Message { get; set; }
        
        public string Button1Text { get; set; }
        
        public string Button2Text { get; set; }

        public string Button3Text { get; set; }

        public string Button4Text { get; set; }

        public int Result { get; set; }
    }
}
