[[["日が昇るまで眠った","slept until the sun rose","",""]],,"en"]
