namespace WSM
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Copies each readable property of source onto the writable property of the same name and
        /// type on target.
        /// </summary>
        public static void CopyProperties(this object target, object source)
        {
            foreach (var sourceProperty in source.GetType().GetProperties().Where(x => x.CanRead))
            {
                var targetProperty = target.GetType().GetProperty(sourceProperty.Name);
                if (targetProperty != null && targetProperty.CanWrite && targetProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                {
                    targetProperty.SetValue(target, sourceProperty.GetValue(source));
                }
            }
        }
    }
}
