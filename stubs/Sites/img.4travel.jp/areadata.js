// areas of the hotel search
var areaList = new Array();
areaList[0] = new AreaObject('7f00000101hokkaido','北海道');
areaList[1] = new AreaObject('7f00000147okinawa','沖縄県');
