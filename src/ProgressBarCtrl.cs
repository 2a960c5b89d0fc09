namespace SWriter
{
}
