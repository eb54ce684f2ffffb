(function(){return false;})
