/// <summary>Типы задач резервного копирования (BTask.Type): 0 — архив с версиями.</summary>
public static class BType {
    public const int Mirror = 1;
}
