namespace ObtaDor
{
}
