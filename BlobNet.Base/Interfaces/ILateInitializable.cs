/*
 * ObjectBuilder calls InitializeObjectStatus right after the parameterless constructor has run.
 */
namespace BlobNet.Base.Interfaces {

    internal interface ILateInitializable {

        void InitializeObjectStatus(params object[] parameters);
    }
}
