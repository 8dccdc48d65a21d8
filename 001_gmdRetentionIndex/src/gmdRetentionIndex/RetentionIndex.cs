/*
 * Holds a retention index that may be missing and is marked as either empirical or predicted, with
 * helpers to test for a value, turn it into a text label and read it rounded.
 */
namespace gmdRetentionIndex
{
    //Структура для хранения значений индекса удерживания
    public struct RetentionIndex
    {
        public float? value;
        public bool empirical;
        public RetentionIndex(float value, bool empirical)
        {
            this.value = value;
            this.empirical = empirical;
        }

        //получение пустой величины
        public static RetentionIndex GetEmpty()
        {
            // The default struct leaves value null and empirical false, so HasValue reports false.
            return new RetentionIndex();
        }

        //проверка наличия значения
        public bool HasValue
        {
            get
            {
                return value != null;
            }
        }

        //Получение электронной значимости
        public string GetScope()
        {
            if (HasValue)
            {
                if (empirical)
                {
                    return "TRUE";
                }
                return "PRED";
            }
            return "FALSE";
        }

        //получение округленного значения
        public double GetValue()
        {
            if (HasValue)
            {
                // Rounds to two decimals, so 1234.567 gives 1234.57. An empty index returns 0, so
                // callers check HasValue to tell it from a real zero.
                return System.Math.Round((double)value, 2);
            }
            return 0;
        }

    }
}
