Attribute VB_Name = "FillBlankWithZero"
Option Explicit

' Fills every empty cell of the selection with 0.
Sub FillBlankWithZero()
    Dim c As Range
    For Each c In Selection.Cells
        If IsEmpty(c.Value) Then c.Value = 0
    Next c
End Sub
