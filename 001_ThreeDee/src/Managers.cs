// The namespace of the view's managers. ModelEntity and EntityEditor import it; it holds no type
// in this part.
namespace ThreeDee.Managers
{
}
